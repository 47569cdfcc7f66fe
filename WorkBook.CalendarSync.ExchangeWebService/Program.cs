namespace WorkBook.CalendarSync.ExchangeWebService
{
    class Program
    {
        /// <summary>
        /// Syncs every employee once. The first argument is the wbMaster connection string; without
        /// it the configured wbMasterConnectionString is used.
        /// </summary>
        static void Main(string[] args)
        {
            new ExchangeWebServiceProvider().StartSync(args.Length > 0 ? args[0] : null);
        }
    }
}
