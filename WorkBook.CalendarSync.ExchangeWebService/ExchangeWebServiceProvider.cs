/*
 * Synchronises calendar entries between a database-backed SyncEngine and Exchange mailboxes
 * through the Independentsoft Exchange client. StartSync builds the Service and SyncEngine. For
 * each employee it reads that mailbox's appointments and tasks with GetUserEvent and hands them to
 * the engine. It then applies the engine's add, update and delete lists back to Exchange through
 * the three item methods. The service and se fields are assigned only in StartSync, so every other
 * method expects StartSync to have set them first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Independentsoft.Exchange;
using WorkBook.CalendarSync.Base;


namespace WorkBook.CalendarSync.ExchangeWebService
{
    public class ExchangeWebServiceProvider : CalendarProviderBase
    {
        public int daysBack = 7;

        /// <summary>
        /// Shared Exchange connection. StartSync gives it its version, credentials and URL, and
        /// every Exchange call below uses it.
        /// </summary>
        Service service;
        /// <summary>
        /// Engine for the current run. It supplies the employees and the add, update and delete
        /// lists, and it takes log lines and the new item ids.
        /// </summary>
        SyncEngine se;
        
        /// <summary>
        /// Creates an appointment in the mailbox's Calendar folder when StartDateTime has a value,
        /// and a task in its Tasks folder otherwise. It returns the new Exchange item id, which
        /// StartSync stores through UpdateGuidForTask.
        /// </summary>
        public override string AddUserEvent(string email, CalendarEvent cEvent)
        {

            Mailbox mailbox = new Mailbox(email);

            // GetUserEvent sets StartDateTime only for appointments, so tasks read from Exchange
            // land in the task branch.
            if (cEvent.StartDateTime != null)
            {
                StandardFolderId folderId = new StandardFolderId(StandardFolder.Calendar, mailbox);
                
                Appointment appointment = new Appointment();
                appointment.Subject = cEvent.Subject;
                appointment.Body    = new Independentsoft.Exchange.Body(cEvent.Body);
                appointment.StartTime = cEvent.StartDate;
                appointment.EndTime = cEvent.EndDate;
                appointment.Location = cEvent.Location;
                appointment.IsPrivate = cEvent.IsPrivate;
                // Items created here carry the single category "WorkBook", which GetUserEvent
                // later reads back as the Categori string.
                appointment.Categories = new string[] { "WorkBook" };
                appointment.ReminderIsSet = cEvent.ReminderIsSet;
                appointment.ReminderMinutesBeforeStart = cEvent.ReminderMinutesBeforeStart;
                // The cast keeps the numeric value, so the enum of cEvent.Priority must use the
                // same numbers as Exchange's Priority.
                appointment.Priority = (Independentsoft.Exchange.Priority)cEvent.Priority;


                // Each name or address is added to Resources, not to the required attendees.
                foreach (string nameOrEmail in cEvent.Attendee)
                {
                    appointment.Resources.Add(new Attendee(nameOrEmail));
                }

                ItemId itemId = service.CreateItem(appointment, folderId);

                return itemId.Id;
            }
            else
            {
                StandardFolderId folderId = new StandardFolderId(StandardFolder.Tasks, mailbox);

                Task task = new Task();
                task.Subject = cEvent.Subject;
                task.Body = new Independentsoft.Exchange.Body(cEvent.Body);
                task.StartDate = cEvent.StartDate;
                task.DueDate = cEvent.EndDate;
                task.ReminderIsSet = cEvent.ReminderIsSet;
                task.Categories = new string[] { "WorkBook" };
                task.Priority = (Independentsoft.Exchange.Priority)cEvent.Priority;
                ItemId itemId = service.CreateItem(task, folderId);

                return itemId.Id;
            }
        }

        /// <summary>
        /// Loads the existing item by its stored GUID and writes body, subject, start, end and
        /// priority to it. Appointment property paths are used when TaskStartTime has a value and
        /// task paths otherwise. It returns false when the item is not found or any step throws.
        /// </summary>
        public override bool UpdateUserEvent(MsExchSyncWbTodo item)
        {
            try
            {
                Independentsoft.Exchange.Item tmpItem = service.GetItem(item.GUID);

                if (tmpItem != null)
                {
                    PropertyCollection properties = new PropertyCollection();

                    if (item.TaskStartTime != null)
                    {
                        Property body = new Property(ItemPropertyPath.Body, new Independentsoft.Exchange.Body(item.Body));
                        Property subject = new Property(ItemPropertyPath.Subject, item.Subject);
                        // Value on an empty nullable throws InvalidOperationException. The catch
                        // below turns that into false.
                        Property startTime = new Property(AppointmentPropertyPath.StartTime, item.StartDate.Value);
                        Property endtime = new Property(AppointmentPropertyPath.EndTime, item.EndDate.Value); 
                        Property prio = new Property(AppointmentPropertyPath.Priority, (Independentsoft.Exchange.Priority)item.Priority.Value); 

                        properties.Add(body);
                        properties.Add(subject);
                        properties.Add(startTime);
                        properties.Add(endtime);
                        properties.Add(prio);
                    }
                    else
                    {
                        Property body = new Property(ItemPropertyPath.Body, new Independentsoft.Exchange.Body(item.Body));
                        Property subject = new Property(ItemPropertyPath.Subject, item.Subject);
                        Property startTime = new Property(TaskPropertyPath.StartDate, item.StartDate.Value);
                        Property endtime = new Property(TaskPropertyPath.DueDate, item.EndDate.Value); 
                        Property priority = new Property(TaskPropertyPath.Priority, (Independentsoft.Exchange.Priority)item.Priority.Value); 

                        properties.Add(body);
                        properties.Add(subject);
                        properties.Add(startTime);
                        properties.Add(endtime);
                        properties.Add(priority);
                    }

                    service.UpdateItem(tmpItem.ItemId, properties);
                    // LastSync is stamped five seconds after now, before StartSync passes the item
                    // to se.UpdateItem.
                    item.LastSync = DateTime.Now.AddSeconds(5);
                    return true;

                }
                else
                    return false;


            }
            catch(Exception er)
            {
                // Only the message is logged here. StartSync then logs a second "Update fejl" line
                // for the same item.
                se.LogThis(er.Message);
                return false;
            }
        }

        /// <summary>
        /// eventId is the Exchange item id string, as returned by AddUserEvent or read in
        /// GetUserEvent.
        /// </summary>
        public override bool DeleteUserEvent(string eventId)
        {

            try
            {
                ItemId deleteId = new ItemId(eventId);
                Response response = service.DeleteItem(deleteId);
                // Returns true only on a Success response; any exception also returns false. The
                // caller logs a false result as a failed delete.
                return response.ResponseClass == ResponseClass.Success;
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs one full pass. It connects, then for each employee it reads from Exchange, lets the
        /// engine compare, and applies adds, updates and deletes in that order. Last, it saves the
        /// sync state.
        /// </summary>
        public override void StartSync(string connectionString)
        {
            try
            {
                service = new Service();
                se = new SyncEngine(connectionString);

                // The user's Exchange2010 flag chooses the protocol version, with Exchange 2007
                // SP1 used otherwise.
                if (se.user.Exchange2010)
                {
                    service.RequestServerVersion = RequestServerVersion.Exchange2010_SP1;
                }
                else
                {
                    service.RequestServerVersion = RequestServerVersion.Exchange2007_SP1;
                }

                service.Credentials = new NetworkCredential(se.user.Username, se.user.Password, se.user.Domain);
                service.Url = se.user.ServerAddress;


                // Each employee is handled in turn. se.StartSync refills the three lists, so each
                // list holds only the current employee's changes.
                foreach (Emp emp in se.employees)
                {
                    //get items in exchange for users in db
                    IQueryable<CalendarEvent> calEvents = GetUserEvent(emp);

                    //update syncengine, and generate different filter out if any
                    se.StartSync(calEvents, emp);

                    #region Adding events on Exchange

                    foreach (CalendarEvent item in se.cEventNeedToBeAdded)
                    {
                        // The target mailbox is the event's own DomainLoginName, not the employee
                        // of the loop.
                        string id = AddUserEvent(item.DomainLoginName, item);

                        // The new Exchange id is written back against the database id, so later
                        // runs can find this item with GetItem.
                        se.UpdateGuidForTask(item.Id, id);
                        se.LogThis("Added on Exch: " + item.Subject);
                    }

                    #endregion

                    #region Updating events on Exchange


                    foreach (MsExchSyncWbTodo item in se.cEventNeedToBeUpdated)
                    {
                        if (!UpdateUserEvent(item))
                        {
                            se.LogThis(String.Format("Update fejl: {0}", item.Subject));
                        }
                        else
                        {
                            se.LogThis("Updated: " + item.Subject);
                            // Only successful updates are saved back through the engine.
                            se.UpdateItem(item);
                        }
                    }

                    #endregion

                    #region Deleting events on Exchange


                    foreach (CalendarEvent oCalendarEvent in se.cEventNeedToBeDeleted)
                    {
                        if (DeleteUserEvent(oCalendarEvent.Id))
                            se.LogThis("Deleted on Exch: " + oCalendarEvent.Subject);
                        else
                            se.LogThis(String.Format("Delete fejl: {0}", oCalendarEvent.Subject));

                    }

                    #endregion
                }

                // This is reached only if every employee finished without throwing. An exception
                // stops the remaining employees and skips this save.
                se.SaveNewSync();

            }
            catch (Exception er)
            {
                // se is null if the SyncEngine constructor itself threw; that error goes on to the
                // caller, as there is no engine to log it.
                if (se == null)
                    throw;
                // The message is logged with a timestamp, and the exception goes no further.
                se.LogThis(string.Format("{0}: {1}", DateTime.Now, er.Message));
            }
        }

        /// <summary>
        /// Turns one employee's Exchange appointments and tasks into CalendarEvent objects.
        /// Appointments come only from a date window. Tasks come with no date filter.
        /// </summary>
        public override IQueryable<CalendarEvent> GetUserEvent(Emp emp)
        {
            List<CalendarEvent> result = new List<CalendarEvent>();

            Mailbox person = new Mailbox(emp.DomainLoginName);
            StandardFolderId folderId = new StandardFolderId(StandardFolder.Calendar, person);
            // The window runs from five days before today to SyncWeeks weeks ahead. With SyncWeeks
            // = 2 on the 10th, it runs from the 5th to the 24th.
            CalendarView view = new CalendarView(DateTime.Today.Date.AddDays(-5), DateTime.Today.Date.AddDays(se.SyncWeeks * 7));

            FindItemResponse fResponse = service.FindItem(folderId, AppointmentPropertyPath.AllPropertyPaths, view);


            foreach (Appointment oAppoint in fResponse.Items)
            {
                // The categories are joined with ";" and the trailing ";" is dropped.
                // ["WorkBook","Red"] gives "WorkBook;Red", and no categories give "".
                string cats = "";
                foreach (string str in oAppoint.Categories)
                    cats = cats + str + ";";

                cats = cats.EndsWith(";") ? cats.Remove(cats.Length - 1) : cats;

                CalendarEvent cEvent = new CalendarEvent();

                cEvent.Body = oAppoint.BodyPlainText;
                cEvent.Subject = oAppoint.Subject;
                cEvent.EndDate = oAppoint.EndTime;
                cEvent.StartDate = oAppoint.StartTime;
                cEvent.EndDateTime = oAppoint.EndTime;
                cEvent.StartDateTime = oAppoint.StartTime;
                cEvent.Id = oAppoint.ItemId.Id;
                cEvent.IsPrivate = oAppoint.IsPrivate;
                cEvent.AppCreated = oAppoint.CreatedTime;
                cEvent.LastMod = oAppoint.DateTimeStamp;
                // Appointments take DomainLoginName from the organizer's address. Tasks leave it
                // and the DateTime fields unset.
                cEvent.DomainLoginName = oAppoint.Organizer.EmailAddress;
                cEvent.Categori = cats;
                result.Add(cEvent);
            }

            folderId = new StandardFolderId(StandardFolder.Tasks, person);
            fResponse = service.FindItem(folderId, TaskPropertyPath.AllPropertyPaths);

            foreach (Task task in fResponse.Items)
            {
                string cats = "";
                foreach (string str in task.Categories)
                    cats = cats + str + ";";

                cats = cats.EndsWith(";") ? cats.Remove(cats.Length - 1) : cats;

                CalendarEvent cEvent = new CalendarEvent();

                cEvent.Body = task.BodyPlainText;
                cEvent.Subject = task.Subject;
                // The common start and end dates go only into StartDate and EndDate. Leaving
                // StartDateTime empty is what marks these events as tasks.
                cEvent.EndDate = task.CommonEndDate;
                cEvent.StartDate = task.CommonStartDate;
                cEvent.Id = task.ItemId.Id;
                cEvent.IsPrivate = task.IsPrivate;
                cEvent.AppCreated = task.CreatedTime;
                cEvent.LastMod = task.LastModifiedTime;
                cEvent.Categori = cats;

                result.Add(cEvent);
            }

            // The list is already filled in memory, so queries on the result run over it without
            // going back to Exchange.
            return result.AsQueryable();
        }
    }
}
