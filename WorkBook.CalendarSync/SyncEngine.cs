using System;
using System.Linq;
using System.Collections.Generic;
using System.Data.Linq;
using WorkBook.CalendarSync.Properties;
using System.Data;
using System.IO;

namespace WorkBook.CalendarSync
{
    public class SyncEngine
    {
        public string ConnectionString { get; set; }

        private CalendarSyncDataClassesDataContext dataContext;

        public IQueryable<WorkBook.CalendarSync.Base.CalendarEvent> cEvents { get; set; }

        public List<WorkBook.CalendarSync.Base.CalendarEvent> cEventNeedToBeAdded { get; set; }
        public List<MsExchSyncWbTodo> cEventNeedToBeUpdated { get; set; }
        public List<WorkBook.CalendarSync.Base.CalendarEvent> cEventNeedToBeDeleted { get; set; }

        private DateTime lastSync;
        private DateTime syncStarted;
        public List<Emp> employees;

        private static string ExchangeOWA;
        private static string ExchangeDomain;
        private static string ExchangeAdmin;
        private static string ExchangePW;
        public int SyncWeeks;
        public int daysBack;
        public string IgnoreCats;
        private static bool Exchange2007;

        public WorkBook.CalendarSync.Base.CalendarUser user { get; set; }

        public string StateId { get; set; }

        /// <summary>
        /// The connection values are stored in static fields, so every SyncEngine instance shares
        /// them and the most recently constructed one wins. A null or empty connection string falls
        /// back to the application setting.
        /// </summary>
        public SyncEngine(string connectionString)
        {
            this.ConnectionString = String.IsNullOrEmpty(connectionString)
                ? Settings.Default.wbMasterConnectionString : connectionString;

            this.dataContext = new CalendarSyncDataClassesDataContext(this.ConnectionString);

            // The employee list is loaded only here, once. It keeps employees with sync status 1,
            // a domain login and the active flag.
            this.employees = this.dataContext.Emps.Where(x => x.ExchSyncStatus.Value == 1 && x.DomainLoginName != null && x.IsActive == true).ToList();

            var lastAction = this.dataContext.GetSysVal("ExchangeSyncLastAction");
            // DateTime.Parse throws if the system value is missing or not a date, which aborts
            // construction.
            this.lastSync = DateTime.Parse(lastAction);

            ExchangeOWA = this.dataContext.GetSysVal("MsExchSyncOWA");
            ExchangeDomain = this.dataContext.GetSysVal("MsExchSyncDomain");
            ExchangeAdmin = this.dataContext.GetSysVal("MsExchSyncAdmin");
            ExchangePW = this.dataContext.GetSysVal("MsExchSyncPW");
            IgnoreCats = this.dataContext.GetSysVal("MsExchSyncIgnoreCategories");
            Exchange2007 = this.dataContext.GetSysVal("MsExchIs2007") == "1";
            // If the weeks value comes back null, a default of 9 is used.
            this.SyncWeeks = Convert.ToInt32(this.dataContext.GetSysVal("MsExchSyncWeeks")??"9");

            this.user = new WorkBook.CalendarSync.Base.CalendarUser();
            this.user.Domain = ExchangeDomain;
            this.user.Password = ExchangePW;
            this.user.Username = ExchangeAdmin;
            this.user.ServerAddress = ExchangeOWA;
            // Only the exact value "1" marks Exchange 2007; any other value, including null,
            // selects the 2010 mode.
            this.user.Exchange2010 = !Exchange2007;

            this.syncStarted = DateTime.Now;
        }

        /// <summary>
        /// Each call resets the three result lists, so the caller must read them before calling
        /// again for the next employee.
        /// </summary>
        public void StartSync(IQueryable<WorkBook.CalendarSync.Base.CalendarEvent> exchEvents, Emp emp)
        {
            this.cEvents = exchEvents;
            var weekAgo = DateTime.Now.AddDays(-7);
            dataContext.MsExchSyncExchWbExport(emp.EmpId);
            

            int? did = 0;
            dataContext.MsExchSyncExchWbExport(emp.EmpId);
            dataContext.MsExchSyncExchTodoImport(emp.EmpId, weekAgo, false, ref did);

            this.cEventNeedToBeAdded = new List<WorkBook.CalendarSync.Base.CalendarEvent>();
            this.cEventNeedToBeDeleted = new List<WorkBook.CalendarSync.Base.CalendarEvent>();
            this.cEventNeedToBeUpdated = new List<MsExchSyncWbTodo>();

            LogThis(String.Concat("Scanning for user: ", emp.EmpName));

            var wbTodos = dataContext.MsExchSyncWbTodos.Where(x => x.ResId == emp.EmpId);
            var wbTodoUnsynced = dataContext.MsExchSyncWbTodos.Where(x => x.ResId == emp.EmpId && x.Type == 0);
            var wbTodosAll = dataContext.MsExchSyncWbTodos.Where(x => x.ResId == emp.EmpId);
            var newWbTodos = new List<WorkBook.CalendarSync.Base.CalendarEvent>();

            foreach (var item in exchEvents)
                if (wbTodos.Where(x => x.GUID == item.Id).Count() == 0)
                    newWbTodos.Add(item);
            
            foreach (var item in wbTodosAll )
            {
                // A null GUID becomes an empty string so the match below compares strings. The
                // change is on a tracked row and is written back on the next SubmitChanges.
                item.GUID = item.GUID ?? "";

                var tExchange = exchEvents.FirstOrDefault(x => x.Id == item.GUID);
                if (tExchange == null && !item.DoDelete)
                {
                    var newEvent = new WorkBook.CalendarSync.Base.CalendarEvent();
                    newEvent.AppCreated = item.RecCreated.Value;
                    newEvent.Body = item.Body;
                    newEvent.DomainLoginName = item.DomainLoginName;
                    newEvent.EndDate = item.EndDate.Value;
                    newEvent.EndDateTime = item.TaskEndTime;
                    newEvent.IsPrivate = false;
                    newEvent.LastMod = item.RecCreated.Value;
                    newEvent.StartDate = item.StartDate.Value;
                    newEvent.StartDateTime = item.TaskStartTime;
                    newEvent.Subject = item.Subject;
                    newEvent.Categori = "WorkBook";
                    newEvent.Attendee = new List<string>();
                    newEvent.Priority = item.Priority ?? 3;
                    // The Id carries the RecId, so after Exchange creates the event the caller can
                    // pass it to UpdateGuidForTask, which parses it back to find the row.
                    newEvent.Id = item.RecId.ToString();

                    cEventNeedToBeAdded.Add(newEvent);
                }
                else
                {
                    if (tExchange != null)
                        if (item.DoDelete)
                            this.cEventNeedToBeDeleted.Add(tExchange);
                        else
                            if (item.LastSync < tExchange.LastMod)
                                this.cEventNeedToBeUpdated.Add(item);
                }
            }
            
            // The "WorkBook" category keeps events that came from WorkBook from being imported
            // back. Only events ending within the last week or later pass. For example, one that
            // ended 3 days ago is imported, but one that ended 10 days ago is skipped.
            var importItems = newWbTodos.Where(x=>x.EndDate > weekAgo && !x.Categori.Contains("WorkBook"));
            foreach (var item in importItems )
            {
                MsExchSyncExchTodo etodo = new MsExchSyncExchTodo();
                etodo.Body = item.Body;
                etodo.DomainLoginName = emp.DomainLoginName;
                // Timed events use their time-of-day fields and get Type 2. All-day events use the
                // date fields and get Type 1.
                etodo.EndDate = item.EndDateTime.HasValue ? item.EndDateTime.Value : item.EndDate;
                etodo.StartDate = item.StartDateTime.HasValue ? item.StartDateTime.Value : item.StartDate;
                etodo.Subject = item.Subject;
                etodo.IsPrivate = item.IsPrivate;
                etodo.GUID = item.Id;
                etodo.Type = item.StartDateTime.HasValue ? 2 : 1;
                etodo.ExchKey = item.Id;
                etodo.LastMod = item.LastMod;
                etodo.Category = item.Categori;

                dataContext.MsExchSyncExchTodos.InsertOnSubmit(etodo);
                dataContext.SubmitChanges();
            }

            // importItems is lazy, so Count re-runs the filter over newWbTodos.
            LogThis(string.Format("Added {0} items on WB", importItems.Count()));

            foreach (var item in wbTodoUnsynced )
            {
                try
                {
                    var cevent = this.cEvents.FirstOrDefault(x => x.Id == item.GUID);

                    if (cevent == null)
                    {
                        dataContext.MsExchSyncWbTodos.DeleteOnSubmit(item);
                        dataContext.SubmitChanges();
                        LogThis("Deleted on DB: " + item.Subject);
                    }
                }
                catch
                {
                    dataContext.MsExchSyncWbTodos.DeleteOnSubmit(item);
                    dataContext.SubmitChanges();
                    LogThis("Deleted on DB: " + item.Subject);
                }
            }

            // ExecuteCommand passes {0} as a SQL parameter. A null login becomes an empty string.
            dataContext.ExecuteCommand("DELETE FROM MsExchSyncWbTodo WHERE DoDelete=1 AND DomainLoginName = {0}", emp.DomainLoginName ?? "");
            LogThis("Cleaned up");
        }


        /// <summary>
        /// The log file is opened in append mode and closed again on every call.
        /// </summary>
        public void LogThis(string text)
        {
            using (StreamWriter w = new StreamWriter(@"C:\LogFiles\ExchangeSync.txt", true))
                w.WriteLine(String.Format("{0}: {1}", DateTime.Now, text));
        }

        /// <summary>
        /// The saved value is the construction time, not the time of saving. It goes to the
        /// user-scoped setting, not to the system value read in the constructor.
        /// </summary>
        public void SaveNewSync()
        {
            Settings.Default.lastSync = this.syncStarted;
            Settings.Default.Save();
        }

        public void UpdateGuidForTask(string taskId, string guid)
        {
            int id = 0;
            // If taskId does not parse, id stays 0 and the lookup searches for RecId 0.
            int.TryParse(taskId, out id);

            var todo = this.dataContext.MsExchSyncWbTodos.Where(x => x.RecId == id).FirstOrDefault();

            if (todo != null)
            {
                todo.GUID = guid;
                todo.LastSync = DateTime.Now;
            }
            // SubmitChanges runs even when no row matched, flushing any other pending changes in
            // the context.
            this.dataContext.SubmitChanges();
        }

        public void UpdateItem(MsExchSyncWbTodo item)
        {
            // The row is looked up by the item's RecId, and the context is submitted only when a
            // row is found.
            var todo = dataContext.MsExchSyncWbTodos.Where(x => x.RecId == item.RecId).FirstOrDefault();
            if (todo != null)
            {
                todo = item;
                dataContext.SubmitChanges();
            }
        }
    }
}
