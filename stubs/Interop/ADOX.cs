// Stand-in for the ADOX interop assembly (ADO Extensions): late-bound on the "ADOX.Catalog" COM
// class, which does the work on Windows; throws where there is no COM.
using Interop;

namespace ADOX
{
    /// <summary>
    /// An ADOX catalog.
    /// </summary>
    public class CatalogClass
    {
        private object _catalog = ComObject.Create("ADOX.Catalog");

        /// <summary>
        /// Creates the database that <paramref name="connectString"/> describes and returns the
        /// connection to it.
        /// </summary>
        public object Create(string connectString)
        {
            return ComObject.Invoke(_catalog, "Create", connectString);
        }
    }
}
