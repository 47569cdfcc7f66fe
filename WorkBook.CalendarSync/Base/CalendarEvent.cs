using System;
using System.Collections.Generic;

namespace WorkBook.CalendarSync.Base
{
    /// <summary>
    /// One calendar server item, or one database todo on its way to the server. StartDateTime is
    /// set for an appointment and left null for a task.
    /// </summary>
    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Location { get; set; }
        public string DomainLoginName { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DateTime? StartDateTime { get; set; }
        public DateTime? EndDateTime { get; set; }
        public DateTime AppCreated { get; set; }
        public DateTime LastMod { get; set; }
        public bool IsPrivate { get; set; }
        public bool ReminderIsSet { get; set; }
        public int ReminderMinutesBeforeStart { get; set; }
        public int Priority { get; set; }
        public string Categori { get; set; }
        public List<string> Attendee { get; set; }
    }
}
