/*
 * Prints the current comic document as one print job per page, using a single static background
 * thread. Window_Loaded gets a system print dialog from the document, picks the page range and
 * queues one request per page, followed by a finish request. Each signal of the event wakes the
 * worker, which runs exactly one request. A page request renders the page into a temporary XPS
 * file on the UI dispatcher and then writes that file to the print queue asynchronously. When the
 * write completes, the handler advances the progress and signals for the next request. Failures,
 * failed jobs and Cancel all cut the queue down to the finish request, which closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using PelbeTro.Project;
using PelbeTro.Photos;
using System.Windows.Documents.Serialization;
using System.Printing;
using System.Windows.Threading;
using PelbeTro.Utilities.Helpers;
using Page = PelbeTro.Project.Page;

namespace PelbeTro.Comic.Controls
{
	public partial class PrintDialog : Window
	{
		/// <summary>
		/// Guards s_queue, which is shared by the UI thread and the worker thread.
		/// </summary>
		private static readonly object s_syncObject = new object();
		private static readonly Queue<PrintRequest> s_queue = new Queue<PrintRequest>();
		/// <summary>
		/// An AutoResetEvent releases one wait per Set, so each signal lets the worker run a single
		/// request.
		/// </summary>
		private static readonly AutoResetEvent s_event = new AutoResetEvent(false);
		private static Thread s_thread;
		private static PrintDialog s_current;

		public PrintDialog()
		{
			s_current = this;
			InitializeComponent();
			this.Icon = Infos.IconWindow;
		}

		public void FlipPages()
		{
		}

		public void Finish()
		{
			System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new NoArgumentDelegate(delegate
			{
				this.DialogResult = true;
			}));
		}

		private System.Windows.Controls.PrintDialog _pDialog;
		private string _title;
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			_pDialog = ComicDocument.Current.InitPrint();

			if (_pDialog != null)
			{
				_title = Infos.GetApplicationName();
				if (ComicDocument.Current.Filename != null && ComicDocument.Current.Filename != "")
				{
					_title = _title + " - " + System.IO.Path.GetFileName(ComicDocument.Current.Filename);
				}
				else
				{
					_title += " - " + StringTableHelper.GetString("/StringTable.xaml", "Unnamed") + "." + Infos.Extension;
				}
				_title += " - ";

				PrintTicket userTicket = _pDialog.PrintQueue.UserPrintTicket;

				List<Page> allPages = ComicDocument.Current.GetPages();
				List<Page> pages = null;

				_pDialog.PrintQueue.CurrentJobSettings.CurrentPrintTicket = _pDialog.PrintTicket;
				_pDialog.PrintQueue.UserPrintTicket = _pDialog.PrintTicket;

				if (_pDialog.PageRangeSelection == PageRangeSelection.UserPages)
				{
					pages = new List<Page>();
					// PageFrom is 1-based and is turned into an index, and the end is clamped to
					// the page count: a range of 2 to 10 over 5 pages prints indexes 1 to 4.
					int from = _pDialog.PageRange.PageFrom - 1;
					int to = System.Math.Min(_pDialog.PageRange.PageTo, allPages.Count) - 1;

					for (int index = from; index <= to; index++)
					{
						pages.Add(allPages[index]);
					}
				}
				else
				{
					pages = allPages;
				}

				page.Text = "1";
				totalPages.Text = pages.Count.ToString();
				progress.Maximum = pages.Count;

				lock (s_syncObject)
				{
					for (int i = 0; i < pages.Count; i++)
						s_queue.Enqueue(new PrintRequest(this, pages[i]));
					s_queue.Enqueue(new FinishPrintRequest(this));
				}
				s_event.Set();
			}
			else
			{
				// When InitPrint returns null, only a finish request is queued, so the dialog
				// closes without printing anything.
				s_queue.Enqueue(new FinishPrintRequest(this));
				s_event.Set();
			}
		}


		/// <summary>
		/// The lock is held only while dequeuing, so the request runs outside it and the UI thread
		/// can still change the queue.
		/// </summary>
		private static bool ProcessPage()
		{
			PrintRequest request = null;
			lock (s_syncObject)
			{
				if (s_queue.Count > 0)
					request = s_queue.Dequeue();
			}
			if (request != null)
			{
				request.Print();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Runs once, on first use of the type. Being a background thread, the worker's endless
		/// loop does not keep the process alive.
		/// </summary>
		static PrintDialog()
		{
			s_thread = new Thread(ThreadProc);
			s_thread.IsBackground = true;
			s_thread.Priority = ThreadPriority.BelowNormal;
			s_thread.Start();
		}

		private static void ThreadProc()
		{
			while (true)
			{
				s_event.WaitOne();
				try
				{
					// Exceptions are logged to the debug output so that the worker thread keeps
					// running.
					ProcessPage();
				}
				catch (Exception ex)
				{
					System.Diagnostics.Debug.WriteLine(ex);
				}
			}
		}

		/// <summary>
		/// Called on the worker thread. Invoke moves the rendering onto the UI thread, which owns
		/// the visuals and controls, and blocks the worker until that rendering is done.
		/// </summary>
		public void Print(Page page)
		{
			// From here until its writing completes, a page is being printed.
			_printing = true;
			System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new NoArgumentDelegate(delegate
			{
				Package package = null;
				try
				{
					string jobTitle = _title;

					_tempFileName = System.IO.Path.GetTempFileName();
					package = Package.Open(_tempFileName, FileMode.Create);
					XpsDocument document = new XpsDocument(package);
					XpsDocumentWriter writer = XpsDocument.CreateXpsDocumentWriter(document);

					FixedDocument doc = new FixedDocument();
					SetFullQuality(page, true);
					ComicDocument.Current.PrintPage(page, doc, null, 0.0, false);

					writer.Write(doc);
					SetFullQuality(page, false);

					document.Close();
					package.Close();

					jobTitle += mypage.Text;
					jobTitle += this.page.Text;
					jobTitle += myof.Text;
					jobTitle += totalPages.Text;

					// WriteAsync returns at once; the next page only starts from
					// writer_WritingCompleted, so only one page is in flight at a time.
					XpsDocumentWriter docWriter = PrintQueue.CreateXpsDocumentWriter(_pDialog.PrintQueue);
					docWriter.WritingCompleted += new WritingCompletedEventHandler(writer_WritingCompleted);
					docWriter.WriteAsync(_tempFileName);
				}
				catch (Exception)
				{
					// After a failure the remaining pages are dropped and only the finish request
					// is left, so the dialog still closes; the page's temporary file is closed and
					// deleted.
					Window1.Current.ShowMessageBox(StringTableHelper.GetString("/StringTable.xaml", "PrintError"), MessageBoxButton.OK);
					lock (s_syncObject)
					{
						s_queue.Clear();
						s_queue.Enqueue(new FinishPrintRequest(this));
					}
					s_event.Set();
					if (package != null)
					{
						package.Close();
						System.IO.File.Delete(_tempFileName);
					}
				}
			}));
		}


		/// <summary>
		/// Gives the pictures of the page's scenes that are not on screen their full quality
		/// (<paramref name="full"/>) or their thumbnails back, as the designer does when a page
		/// enters or leaves the artboard; the page on screen is already at full quality.
		/// </summary>
		private static void SetFullQuality(Page page, bool full)
		{
			foreach (PelbeTro.Design.Entity scene in page.Element.Entities)
			{
				if (VisualTreeHelper.GetParent(scene) != null)
					continue;
				// Each entity of the page is cast to Scene, so the cast holds only for pages whose
				// entities are all scenes.
				foreach (PelbeTro.Design.Entity entity in ((PelbeTro.Design.Scene)scene).GetChildren())
				{
					if (entity.Photo != null)
					{
						if (full)
							entity.Photo.Reload();
						else
							entity.Photo.CleanUp();
					}
					else if (entity is PelbeTro.Project.Design.Entities.MetafileEntity)
						((PelbeTro.Project.Design.Entities.MetafileEntity)entity).IsThumbnail = !full;
				}
			}
		}

		/// <summary>
		/// One temporary file name is enough, because only one page is being written at a time.
		/// </summary>
		private string _tempFileName;
		private int _count = 0;
		private bool _printing;

		/// <summary>
		/// Runs once a page's job has finished writing. The count advances even when that job
		/// failed: after the second page, progress shows 2 and the label shows "3".
		/// </summary>
		private void writer_WritingCompleted(object sender, WritingCompletedEventArgs e)
		{
			System.IO.File.Delete(_tempFileName);
			_printing = false;
			// A job that failed or was cancelled drops the remaining pages, as a failed page does.
			if (e.Error != null || e.Cancelled)
			{
				Window1.Current.ShowMessageBox(StringTableHelper.GetString("/StringTable.xaml", "PrintError"), MessageBoxButton.OK);
				lock (s_syncObject)
				{
					s_queue.Clear();
					s_queue.Enqueue(new FinishPrintRequest(this));
				}
			}
			progress.Value = ++_count;
			page.Text = (_count + 1).ToString();
			s_event.Set();
		}

		private void cancel_Click(object sender, RoutedEventArgs e)
		{
			lock (s_syncObject)
			{
				// Pending pages are dropped but the finish request is kept, so the dialog closes
				// after the page already being printed: its completion wakes the worker.
				s_queue.Clear();
				s_queue.Enqueue(new FinishPrintRequest(this));
			}
			// When no write is in flight, no completion will come to wake the worker, so it is
			// signalled here instead.
			if (!_printing)
				s_event.Set();
		}
	}
}
