// Stand-in for the commercial Independentsoft.Exchange library and the Exchange server behind it,
// with only the members that ExchangeWebServiceProvider calls. Every mailbox's Calendar and Tasks
// items are kept in the XML file named by Service.Url, read and written on each call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Serialization;

namespace Independentsoft.Exchange
{
    public enum RequestServerVersion { Exchange2007_SP1, Exchange2010_SP1 }
    public enum StandardFolder { Calendar, Tasks }
    public enum ResponseClass { Success, Error }
    public enum Priority { Lowest = 1, Low, Normal, High, Highest }

    public class Service
    {
        static readonly XmlSerializer store = new XmlSerializer(typeof(List<Item>));

        public RequestServerVersion RequestServerVersion { get; set; }
        /// <summary>
        /// Credentials and RequestServerVersion are stored but never read in this stub, so any or
        /// no credentials work; a real Exchange server authenticates each request.
        /// </summary>
        public ICredentials Credentials { get; set; }
        public string Url { get; set; }

        public ItemId CreateItem(Item item, StandardFolderId folderId)
        {
            List<Item> items = Load();
            item.ItemId = new ItemId(Guid.NewGuid().ToString());
            item.Mailbox = folderId.Mailbox.EmailAddress;
            item.Folder = folderId.Folder;
            item.CreatedTime = item.LastModifiedTime = DateTime.Now;
            if (item is Appointment)
                ((Appointment)item).Organizer = folderId.Mailbox;
            items.Add(item);
            Save(items);
            return item.ItemId;
        }

        public Item GetItem(string id)
        {
            return Load().FirstOrDefault(x => x.ItemId.Id == id);
        }

        public Response UpdateItem(ItemId itemId, PropertyCollection properties)
        {
            List<Item> items = Load();
            Item item = items.FirstOrDefault(x => x.ItemId.Id == itemId.Id);
            if (item == null)
                return new Response(ResponseClass.Error);
            foreach (Property property in properties)
                item.GetType().GetProperty(property.Path).SetValue(item, property.Value);
            item.LastModifiedTime = DateTime.Now;
            Save(items);
            return new Response(ResponseClass.Success);
        }

        public Response DeleteItem(ItemId itemId)
        {
            List<Item> items = Load();
            if (items.RemoveAll(x => x.ItemId.Id == itemId.Id) == 0)
                return new Response(ResponseClass.Error);
            Save(items);
            return new Response(ResponseClass.Success);
        }

        public FindItemResponse FindItem(StandardFolderId folderId, string[] propertyPaths)
        {
            return FindItem(folderId, propertyPaths, null);
        }

        /// <summary>
        /// Every property of the folder's items comes back; a view keeps the appointments that
        /// overlap it.
        /// </summary>
        public FindItemResponse FindItem(StandardFolderId folderId, string[] propertyPaths, CalendarView view)
        {
            // Items here carry no recurrence, so a view returns only stored appointments; Exchange
            // expands a recurring series into single occurrences for a calendar view.
            return new FindItemResponse(Load().Where(x => x.Folder == folderId.Folder
                && string.Equals(x.Mailbox, folderId.Mailbox.EmailAddress, StringComparison.OrdinalIgnoreCase)
                && (view == null || ((Appointment)x).StartTime < view.EndDate && ((Appointment)x).EndTime > view.StartDate)).ToList());
        }

        List<Item> Load()
        {
            if (!File.Exists(Url))
                return new List<Item>();
            using (Stream file = File.OpenRead(Url))
                return (List<Item>)store.Deserialize(file);
        }

        void Save(List<Item> items)
        {
            using (Stream file = File.Create(Url))
                store.Serialize(file, items);
        }
    }

    public class Mailbox
    {
        public Mailbox() { }
        public Mailbox(string emailAddress) { EmailAddress = emailAddress; }
        public string EmailAddress { get; set; }
    }

    public class StandardFolderId
    {
        public StandardFolderId(StandardFolder folder, Mailbox mailbox) { Folder = folder; Mailbox = mailbox; }
        public StandardFolder Folder { get; private set; }
        public Mailbox Mailbox { get; private set; }
    }

    public class ItemId
    {
        public ItemId() { }
        public ItemId(string id) { Id = id; }
        public string Id { get; set; }
    }

    public class Body
    {
        public Body() { }
        public Body(string text) { Text = text; }
        public string Text { get; set; }
    }

    public class Attendee
    {
        public Attendee() { }
        public Attendee(string nameOrEmail) { EmailAddress = nameOrEmail; }
        public string EmailAddress { get; set; }
    }

    [XmlInclude(typeof(Appointment)), XmlInclude(typeof(Task))]
    public class Item
    {
        public ItemId ItemId { get; set; }
        /// <summary>The address of the mailbox that holds the item.</summary>
        public string Mailbox { get; set; }
        public StandardFolder Folder { get; set; }
        public string Subject { get; set; }
        public Body Body { get; set; }
        public string[] Categories { get; set; } = new string[0];
        public Priority Priority { get; set; } = Priority.Normal;
        public bool IsPrivate { get; set; }
        public bool ReminderIsSet { get; set; }
        public DateTime CreatedTime { get; set; }
        public DateTime LastModifiedTime { get; set; }
        public string BodyPlainText { get { return Body == null ? null : Body.Text; } }
    }

    public class Appointment : Item
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Location { get; set; }
        public int ReminderMinutesBeforeStart { get; set; }
        public List<Attendee> Resources { get; set; } = new List<Attendee>();
        public Mailbox Organizer { get; set; }
        public DateTime DateTimeStamp { get { return LastModifiedTime; } }
    }

    public class Task : Item
    {
        public DateTime StartDate { get; set; }
        public DateTime DueDate { get; set; }
        public DateTime CommonStartDate { get { return StartDate; } }
        public DateTime CommonEndDate { get { return DueDate; } }
    }

    public class Property
    {
        public Property(string path, object value) { Path = path; Value = value; }
        public string Path { get; private set; }
        public object Value { get; private set; }
    }

    public class PropertyCollection : List<Property> { }

    /// <summary>Property paths name the item's properties that they stand for.</summary>
    public static class ItemPropertyPath
    {
        public const string Body = "Body";
        public const string Subject = "Subject";
    }

    public static class AppointmentPropertyPath
    {
        public const string StartTime = "StartTime";
        public const string EndTime = "EndTime";
        public const string Priority = "Priority";
        public static readonly string[] AllPropertyPaths = { ItemPropertyPath.Body, ItemPropertyPath.Subject, StartTime, EndTime, Priority };
    }

    public static class TaskPropertyPath
    {
        public const string StartDate = "StartDate";
        public const string DueDate = "DueDate";
        public const string Priority = "Priority";
        public static readonly string[] AllPropertyPaths = { ItemPropertyPath.Body, ItemPropertyPath.Subject, StartDate, DueDate, Priority };
    }

    public class CalendarView
    {
        public CalendarView(DateTime startDate, DateTime endDate) { StartDate = startDate; EndDate = endDate; }
        public DateTime StartDate { get; private set; }
        public DateTime EndDate { get; private set; }
    }

    public class Response
    {
        public Response(ResponseClass responseClass) { ResponseClass = responseClass; }
        public ResponseClass ResponseClass { get; private set; }
    }

    public class FindItemResponse
    {
        public FindItemResponse(IList<Item> items) { Items = items; }
        public IList<Item> Items { get; private set; }
    }
}
