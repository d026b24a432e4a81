namespace File_Transfer_Manager
{
    public class VersionDefs
    {
        /// <summary>
        /// Const values are copied into callers at compile time; rebuild dependents after changing
        /// them.
        /// </summary>
        public const string CLIENT = "3.0.0.0";
        public const string VER_COPYRIGHT = "Copyright © 2010 - 2016 - Calberix Solutions";
        public const string COMPANYNAME = "Calberix Solutions Ltd";
    }
}
