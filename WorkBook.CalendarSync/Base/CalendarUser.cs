namespace WorkBook.CalendarSync.Base
{
    /// <summary>
    /// The Exchange account that the sync connects with, read from the system values.
    /// </summary>
    public class CalendarUser
    {
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string ServerAddress { get; set; }
        public bool Exchange2010 { get; set; }
    }
}
