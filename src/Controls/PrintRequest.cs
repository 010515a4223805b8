/*
 * Work items for the print dialog's worker thread: the base request prints its page through the
 * dialog, while the page-less subclasses override Print to flip pages or finish the dialog.
 */
using PelbeTro.Project;

namespace PelbeTro.Comic.Controls
{
	public class PrintRequest
	{
		protected PrintDialog _pDialog;
		protected Page _page;

		public PrintRequest(PrintDialog pDialog, Page page)
		{
			_pDialog = pDialog;
			_page = page;
		}

		public virtual void Print()
		{
			_pDialog.Print(_page);
		}
	}

	public class FlipPrintRequest : PrintRequest
	{
		public FlipPrintRequest(PrintDialog pDialog)
			: base(pDialog, null)
		{
		}

		public override void Print()
		{
			_pDialog.FlipPages();
		}
	}
	public class FinishPrintRequest : PrintRequest
	{
		public FinishPrintRequest(PrintDialog pDialog)
			: base(pDialog, null)
		{
		}

		public override void Print()
		{
			_pDialog.Finish();
		}
	}
}
