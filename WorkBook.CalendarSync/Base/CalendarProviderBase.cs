/*
 * Abstract contract for a calendar backend, covering adding, updating, deleting and listing a
 * user's events and starting a sync with a connection string.
 */
using System.Linq;

namespace WorkBook.CalendarSync.Base
{
    public abstract class CalendarProviderBase
    {
        public abstract string AddUserEvent(string email, CalendarEvent cEvent);
        public abstract bool UpdateUserEvent(MsExchSyncWbTodo cEvent);
        public abstract bool DeleteUserEvent(string eventId);
        public abstract void StartSync(string connectionString);
        public abstract IQueryable<CalendarEvent> GetUserEvent(Emp emp);
    }
}
