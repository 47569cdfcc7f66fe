using System;
using System.IO;
using System.Linq;
using Independentsoft.Exchange;
using WorkBook.CalendarSync.ExchangeWebService;
using WorkBook.CalendarSync.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorkBook.CalendarSync.Tests
{
    /// <summary>
    /// Runs the program's sync on the MariaDB stand-in, started by stubs/start-mariadb.sh, and on a
    /// new mailbox file of the Exchange stand-in.
    /// </summary>
    public class SyncTests
    {
        const string Anna = "anna@workbook.example";
        /// <summary>
        /// The log path is fixed; the constructor deletes the file so that the logging test sees
        /// only one run's output.
        /// </summary>
        const string Log = @"C:\LogFiles\ExchangeSync.txt";
        // The program's configured connection string; the test host doesn't hand Settings its config.
        const string ConnectionString = "Server=localhost;Database=dbo.sdf;User ID=wbsync;Password=wbsync;SslMode=None";

        /// <summary>
        /// Field initializers run before the constructor body, so db is ready when the constructor
        /// resets the tables.
        /// </summary>
        readonly CalendarSyncDataClassesDataContext db = Database();
        readonly ExchangeWebServiceProvider provider = new ExchangeWebServiceProvider();
        readonly Service exchange;

        public SyncTests()
        {
            // ExchangeSyncLastAction must exist or the sync throws, as the last test shows;
            // MsExchSyncWeeks sets how far ahead appointments are read. REPLACE INTO is MariaDB
            // syntax and goes through the provider unchanged because it is no EXEC.
            db.ExecuteCommand("DELETE FROM Emp; DELETE FROM MsExchSyncWbTodo; DELETE FROM MsExchSyncExchTodo; "
                + "REPLACE INTO SysVal VALUES ('ExchangeSyncLastAction', '2026-01-01'), ('MsExchSyncWeeks', '9')");
            // The mailbox file path comes from the MsExchSyncOWA system value, so the test opens
            // the same file that the program's service object uses.
            exchange = new Service { Url = db.GetSysVal("MsExchSyncOWA") };
            // File.Delete does not throw for a missing file, so every test starts with an empty
            // mailbox whether or not an earlier one wrote it.
            File.Delete(exchange.Url);
            File.Delete(Log);
            // Employee 1 is active, has sync status 1 and has a login, which the first test shows
            // is the only combination StartSync syncs.
            AddEmp(1, Anna, 1, true);
        }

        static CalendarSyncDataClassesDataContext Database()
        {
            return new CalendarSyncDataClassesDataContext(ConnectionString);
        }

        void AddEmp(int id, string login, int status, bool active)
        {
            db.Emps.InsertOnSubmit(new Emp { EmpId = id, EmpName = "Emp " + id, DomainLoginName = login, ExchSyncStatus = status, IsActive = active });
            db.SubmitChanges();
        }

        MsExchSyncWbTodo Todo(string subject, Action<MsExchSyncWbTodo> set = null)
        {
            var todo = new MsExchSyncWbTodo
            {
                ResId = 1, Type = 1, DomainLoginName = Anna, Subject = subject, Body = subject, Priority = 3,
                StartDate = DateTime.Today.AddDays(1), EndDate = DateTime.Today.AddDays(2),
                RecCreated = DateTime.Now, LastSync = DateTime.Now.AddDays(-1)
            };
            if (set != null)
                set(todo);
            db.MsExchSyncWbTodos.InsertOnSubmit(todo);
            db.SubmitChanges();
            return todo;
        }

        string Appointment(string subject, int startDays, params string[] categories)
        {
            // The appointment starts at midnight of the day startDays from today and lasts one
            // hour.
            var appointment = new Appointment { Subject = subject, Categories = categories, StartTime = DateTime.Today.AddDays(startDays), EndTime = DateTime.Today.AddDays(startDays).AddHours(1) };
            return exchange.CreateItem(appointment, new StandardFolderId(StandardFolder.Calendar, new Mailbox(Anna))).Id;
        }

        string Task(string subject, int dueDays, params string[] categories)
        {
            // The task starts the day before it is due.
            var task = new Task { Subject = subject, Categories = categories, StartDate = DateTime.Today.AddDays(dueDays - 1), DueDate = DateTime.Today.AddDays(dueDays) };
            return exchange.CreateItem(task, new StandardFolderId(StandardFolder.Tasks, new Mailbox(Anna))).Id;
        }

        void Sync()
        {
            provider.StartSync(ConnectionString);
        }

        [Fact]
        public void StartSyncsActiveEmployeesWithSyncStatusAndLoginOnly()
        {
            AddEmp(2, "bo@workbook.example", 1, false);
            AddEmp(3, "cy@workbook.example", 0, true);
            AddEmp(4, null, 1, true);
            foreach (int id in new[] { 1, 2, 3, 4 })
                Todo("Todo " + id, x => { x.ResId = id; x.DomainLoginName = id == 1 ? Anna : "other@workbook.example"; });

            Sync();

            Assert.Equal(new[] { "Todo 1" }, Database().MsExchSyncWbTodos.Where(x => x.GUID != null).Select(x => x.Subject));
        }

        [Fact]
        public void ReadsAppointmentsAndTasksWithTheirCategories()
        {
            string appointment = Appointment("Dentist", 1, "Red", "Blue");
            string task = Task("Call Bo", 3);
            Sync();

            var events = provider.GetUserEvent(new Emp { DomainLoginName = Anna }).ToList();

            Assert.Equal(new[] { appointment, task }, events.Select(x => x.Id));
            // Categories are joined with semicolons, and an empty category array gives an empty
            // string.
            Assert.Equal(new[] { "Red;Blue", "" }, events.Select(x => x.Categori));
            Assert.Equal(DateTime.Today.AddDays(1), events[0].StartDateTime);
            // A task keeps StartDateTime null while an appointment carries its start, which is how
            // callers tell the two apart.
            Assert.Null(events[1].StartDateTime);
        }

        [Fact]
        public void ReadsAppointmentsFromFiveDaysBackToSyncWeeksAhead()
        {
            // With one week ahead, an appointment starting five days back is read, while ones
            // starting six days back or seven days ahead fall outside the window.
            db.ExecuteCommand("UPDATE SysVal SET Value = '1' WHERE Name = 'MsExchSyncWeeks'");
            Appointment("Too old", -6);
            string inside = Appointment("Inside", -5);
            Appointment("Too late", 7);
            Sync();

            Assert.Equal(new[] { inside }, provider.GetUserEvent(new Emp { DomainLoginName = Anna }).Select(x => x.Id));
        }

        [Fact]
        public void ExportsTodosAsAppointmentsOrTasksAndStoresTheExchangeId()
        {
            Todo("Meeting", x => { x.Type = 2; x.TaskStartTime = DateTime.Today.AddDays(1).AddHours(9); });
            Todo("Report");

            Sync();

            var todos = Database().MsExchSyncWbTodos.OrderBy(x => x.RecId).ToList();
            var meeting = Assert.IsType<Appointment>(exchange.GetItem(todos[0].GUID));
            var report = Assert.IsType<Task>(exchange.GetItem(todos[1].GUID));
            Assert.Equal(new[] { "Meeting", "Report" }, new[] { meeting.Subject, report.Subject });
            // Exported appointments carry the WorkBook category, which makes the import step pass
            // them by, as ImportSkipsWorkBookItemsAndItemsEndedOverAWeekAgo shows.
            Assert.Equal(new[] { "WorkBook" }, meeting.Categories);
            Assert.Equal(Anna, meeting.Organizer.EmailAddress);
        }

        [Fact]
        public void UpdatesOnlyTodosWhoseExchangeCopyChangedAfterLastSync()
        {
            string changed = Appointment("Old", 1);
            string unchanged = Appointment("Kept", 2);
            Todo("New", x => { x.GUID = changed; x.TaskStartTime = x.StartDate; });
            // LastSync lies an hour ahead of the Exchange item's modification time, so the item
            // counts as unchanged and keeps its subject.
            Todo("Not sent", x => { x.GUID = unchanged; x.LastSync = DateTime.Now.AddHours(1); });
            DateTime before = DateTime.Now;

            Sync();

            Assert.Equal("New", exchange.GetItem(changed).Subject);
            Assert.Equal("Kept", exchange.GetItem(unchanged).Subject);
            Assert.True(Database().MsExchSyncWbTodos.Single(x => x.GUID == changed).LastSync > before);
        }

        [Fact]
        public void DeletesFlaggedTodosInExchangeAndPurgesThem()
        {
            string id = Appointment("Cancelled", 1);
            Todo("Cancelled", x => { x.GUID = id; x.DoDelete = true; });
            Todo("Never sent", x => x.DoDelete = true);

            Sync();

            Assert.Null(exchange.GetItem(id));
            Assert.Empty(Database().MsExchSyncWbTodos);
        }

        [Fact]
        public void ImportsNewExchangeItems()
        {
            string appointment = Appointment("Dentist", 1, "Private");
            string task = Task("Call Bo", 3);

            Sync();

            var rows = Database().MsExchSyncExchTodos.OrderBy(x => x.RecId).ToList();
            Assert.Equal(new[] { appointment, task }, rows.Select(x => x.ExchKey));
            // Imported appointments get type 2 and tasks type 1.
            Assert.Equal(new[] { 2, 1 }, rows.Select(x => x.Type));
            Assert.Equal(new[] { "Private", "" }, rows.Select(x => x.Category));
            Assert.Equal(DateTime.Today.AddDays(1), rows[0].StartDate);
            Assert.All(rows, x => Assert.Equal(Anna, x.DomainLoginName));
        }

        [Fact]
        public void ImportSkipsWorkBookItemsAndItemsEndedOverAWeekAgo()
        {
            Appointment("Exported", 1, "WorkBook");
            // A task due eight days ago ended more than a week back, so it is not imported.
            Task("Long done", -8);

            Sync();

            Assert.Empty(Database().MsExchSyncExchTodos);
        }

        [Fact]
        public void PruneDeletesUnsyncedTodosWhoseExchangeItemIsGone()
        {
            string id = Appointment("Still there", 1);
            // Type 0 rows are the ones pruned: this one survives because its Exchange item exists,
            // while the one with an id that no item has is deleted.
            Todo("Still there", x => { x.Type = 0; x.GUID = id; });
            Todo("Gone", x => { x.Type = 0; x.GUID = "gone"; });

            Sync();

            Assert.Equal(new[] { "Still there" }, Database().MsExchSyncWbTodos.Select(x => x.Subject));
        }

        [Fact]
        public void LogsEachStepAndRecordsTheSyncStart()
        {
            Todo("Report");
            // Setting an old value and saving it lets the later check prove that StartSync itself
            // saved a new time.
            Settings.Default.lastSync = new DateTime(2000, 1, 1);
            Settings.Default.Save();
            DateTime before = DateTime.Now.AddSeconds(-1);

            Sync();

            string log = File.ReadAllText(Log);
            Assert.Contains("Scanning for user: Emp 1", log);
            Assert.Contains("Added on Exch: Report", log);
            Assert.Contains("Cleaned up", log);
            // Reload rereads the saved settings, so the assertion checks what StartSync saved
            // rather than a value only held in memory.
            Settings.Default.Reload();
            Assert.InRange(Settings.Default.lastSync, before, DateTime.Now);
        }

        [Fact]
        public void UpdateAndDeleteAnswerFalseForAnUnknownItem()
        {
            Sync();

            // An id that no mailbox item has gives false rather than an exception.
            Assert.False(provider.UpdateUserEvent(new MsExchSyncWbTodo { GUID = "unknown", Priority = 3, StartDate = DateTime.Today, EndDate = DateTime.Today }));
            Assert.False(provider.DeleteUserEvent("unknown"));
        }

        [Fact]
        public void MissingLastActionStopsTheEngine()
        {
            db.ExecuteCommand("DELETE FROM SysVal WHERE Name = 'ExchangeSyncLastAction'");
            Todo("Report");

            Assert.Throws<ArgumentNullException>(() => Sync());
            // Without the last-action value the sync throws before any export, so the mailbox
            // file, only written on a change, never appears.
            Assert.False(File.Exists(exchange.Url));
        }
    }
}
