/*
 * Maps the wbMaster tables and database functions for LINQ to SQL. The three table properties give
 * queryable and insertable views over the employee table and the two sync tables, and
 * SubmitChanges writes back whatever was inserted into or changed on them. The three methods send
 * calls to database functions through ExecuteMethodCall, which reads the Function attribute on
 * each calling method. Rows of both sync tables get their RecId from the database.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Reflection;

namespace WorkBook.CalendarSync
{
    /// <summary>
    /// LINQ to SQL context over the wbMaster database: the employees, the todos exported from
    /// WorkBook, the todos imported from Exchange, and the database functions SyncEngine calls.
    /// </summary>
    public class CalendarSyncDataClassesDataContext : DataContext
    {
        public CalendarSyncDataClassesDataContext(string connection) : base(connection)
        {
        }

        public Table<Emp> Emps
        {
            get { return this.GetTable<Emp>(); }
        }

        public Table<MsExchSyncWbTodo> MsExchSyncWbTodos
        {
            get { return this.GetTable<MsExchSyncWbTodo>(); }
        }

        public Table<MsExchSyncExchTodo> MsExchSyncExchTodos
        {
            get { return this.GetTable<MsExchSyncExchTodo>(); }
        }

        /// <summary>
        /// IsComposable marks this as a scalar function, so LINQ to SQL calls it with a SELECT and
        /// it can also be used inside a query; the other two are called as stored procedures.
        /// </summary>
        [Function(Name = "dbo.GetSysVal", IsComposable = true)]
        public string GetSysVal(string name)
        {
            // ExecuteMethodCall finds the database function through the calling method's
            // attributes and passes the arguments in the order of its parameters, so the C#
            // signature has to match the database function parameter for parameter.
            return (string)this.ExecuteMethodCall(this, (MethodInfo)MethodBase.GetCurrentMethod(), name).ReturnValue;
        }

        [Function(Name = "dbo.MsExchSyncExchWbExport")]
        public int MsExchSyncExchWbExport(int? empId)
        {
            // The cast to int throws if the procedure yields no return value; through the SqlCe
            // provider here the return value is always 0.
            return (int)this.ExecuteMethodCall(this, (MethodInfo)MethodBase.GetCurrentMethod(), empId).ReturnValue;
        }

        [Function(Name = "dbo.MsExchSyncExchTodoImport")]
        public int MsExchSyncExchTodoImport(int? empId, DateTime? date, bool? flag, ref int? did)
        {
            // The ref argument is sent as an input/output parameter, so the value passed in
            // reaches the procedure and its output comes back in the result.
            IExecuteResult result = this.ExecuteMethodCall(this, (MethodInfo)MethodBase.GetCurrentMethod(), empId, date, flag, did);
            // Index 3 is the zero-based position of did among this method's parameters; it has to
            // change if the parameters are reordered.
            did = (int?)result.GetParameterValue(3);
            return (int)result.ReturnValue;
        }
    }

    [Table(Name = "dbo.Emp")]
    public class Emp
    {
        /// <summary>
        /// Not database-generated, so every inserted Emp must carry its own EmpId, as the tests'
        /// AddEmp does.
        /// </summary>
        [Column(IsPrimaryKey = true)] public int EmpId { get; set; }
        [Column] public string EmpName { get; set; }
        [Column] public string DomainLoginName { get; set; }
        [Column] public int? ExchSyncStatus { get; set; }
        [Column] public bool IsActive { get; set; }
    }

    /// <summary>
    /// A WorkBook todo to be kept in step with its Exchange copy, whose id is stored in GUID.
    /// </summary>
    [Table(Name = "dbo.MsExchSyncWbTodo")]
    public class MsExchSyncWbTodo
    {
        /// <summary>
        /// Filled in by the database; LINQ to SQL reads the new value back into the object during
        /// SubmitChanges.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public int RecId { get; set; }
        [Column] public int ResId { get; set; }
        [Column] public int Type { get; set; }
        [Column] public string GUID { get; set; }
        [Column] public string DomainLoginName { get; set; }
        [Column] public string Subject { get; set; }
        [Column] public string Body { get; set; }
        [Column] public DateTime? StartDate { get; set; }
        [Column] public DateTime? EndDate { get; set; }
        [Column] public DateTime? TaskStartTime { get; set; }
        [Column] public DateTime? TaskEndTime { get; set; }
        [Column] public int? Priority { get; set; }
        [Column] public DateTime? RecCreated { get; set; }
        [Column] public DateTime? LastSync { get; set; }
        /// <summary>
        /// A flagged row is deleted in Exchange if it has a GUID, and the row itself is purged
        /// either way.
        /// </summary>
        [Column] public bool DoDelete { get; set; }
    }

    /// <summary>
    /// An Exchange item imported for WorkBook; ExchKey and GUID hold its Exchange id.
    /// </summary>
    [Table(Name = "dbo.MsExchSyncExchTodo")]
    public class MsExchSyncExchTodo
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public int RecId { get; set; }
        [Column] public int Type { get; set; }
        [Column] public string GUID { get; set; }
        [Column] public string ExchKey { get; set; }
        [Column] public string DomainLoginName { get; set; }
        [Column] public string Subject { get; set; }
        [Column] public string Body { get; set; }
        [Column] public DateTime StartDate { get; set; }
        [Column] public DateTime EndDate { get; set; }
        [Column] public DateTime LastMod { get; set; }
        [Column] public bool IsPrivate { get; set; }
        [Column] public string Category { get; set; }
    }
}
