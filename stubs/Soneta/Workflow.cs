// Stand-in for the host ERP's workflows and DMS documents (Soneta.Workflow, Soneta.Workflow.Dms) and its business module with tasks, dictionary and page definitions (Soneta.Business.Db).
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Core;
using Soneta.Core.DbTuples;
using Soneta.Types;

namespace Soneta.Workflow
{
    public class WorkflowModule : Module
    {
        public static WorkflowModule GetInstance(object o) => Get<WorkflowModule>(o);
        public WFDefinitionTable WFDefs => Table<WFDefinitionTable>();
        public WFWorkflowTable WFWorkflows => Table<WFWorkflowTable>();
        public class WFDefinitionTable : Table<WFDefinition> { public Key<WFDefinition> WgSymbolu => Key("Symbol"); }
        public class WFWorkflowTable : Table<WFWorkflow> { }
    }

    public class WFDefinition : Row
    {
        public string Symbol { get; set; }
        public string Name { get; set; }
    }

    public class WFWorkflow : Row
    {
        public WFWorkflow(WFDefinition definition) { WorkflowDefinition = definition; }
        public WFDefinition WorkflowDefinition { get; }
        public string Name { get; set; }
    }
}

namespace Soneta.Workflow.Dms
{
    public class DmsModule : Module
    {
        public static DmsModule GetInstance(object o) => Get<DmsModule>(o);
        public BasicDocumentDefinitionTable BasicDocDefs => Table<BasicDocumentDefinitionTable>();
        public RegisterTable Registers => Table<RegisterTable>();
        public BasicDocumentTable BasicDocs => Table<BasicDocumentTable>();
        public class BasicDocumentDefinitionTable : Table<BasicDocumentDefinition> { public Key<BasicDocumentDefinition> ByName => Key("Name"); }
        public class RegisterTable : Table<Register> { public Key<Register> ByName => Key("Name"); }
        public class BasicDocumentTable : Table<BasicDocument> { public SubKey<BasicDocument> WgBusinessEntity => SubKey("BusinessEntity"); }
    }

    public class BasicDocumentDefinition : Row
    {
        public string Name { get; set; }
        public string Symbol { get; set; }
    }
    public class Register : Row { public string Name { get; set; } }

    public class BasicDocument : Row
    {
        public BasicDocument(BasicDocumentDefinition definition, Register register) { Definition = definition; Register = register; }
        public BasicDocumentDefinition Definition { get; }
        public Register Register { get; }
        DbTupleDefinition documentType;
        /// <summary>Setting the type gives a document that has no form a form of that definition.</summary>
        public DbTupleDefinition DocumentType
        {
            get => documentType;
            set { documentType = value; if (value != null && DbTuple == null) CoreModule.GetInstance(this).Tuples.AddRow(new DbTuple(value, this)); }
        }
        public DbTuple DbTuple => CoreModule.GetInstance(this).Tuples.FirstOrDefault(t => t.BasicDocument == this);
        public Row BusinessEntity { get; set; }
        public string ForeignSign { get; set; }
        public Date DateOfDispatch { get; set; }
    }
}

namespace Soneta.Business.Db
{
    public class BusinessModule : Module
    {
        public static BusinessModule GetInstance(object o) => Get<BusinessModule>(o);
        public AttachmentTable Attachments => Table<AttachmentTable>();
        public TaskTable Tasks => Table<TaskTable>();
        public TaskDefinitionTable TaskDefs => Table<TaskDefinitionTable>();
        public DictionaryTable Dictionary => Table<DictionaryTable>();
        public class AttachmentTable : Table<Attachment> { }
        public class TaskTable : Table<Task> { }
        public class TaskDefinitionTable : Table<TaskDefinition> { public SubKey<TaskDefinition> ByTableName => SubKey("TableName"); }
        public class DictionaryTable : Table<DictionaryItem> { public string[] GetValues(string category) => this.Where(d => d.Category == category).Select(d => d.Value).ToArray(); }
    }

    public class DictionaryItem : Row
    {
        public DictionaryItem(string category, string value) { Category = category; Value = value; }
        public string Category { get; }
        public string Value { get; }
    }

    public class TaskDefinition : Row
    {
        public string Name { get; set; }
        public string TableName { get; set; }
    }

    public enum TaskProgress { Green }

    public class Task : Row
    {
        public Task(Row parent, TaskDefinition definition) { Parent = parent; Definition = definition; }
        public Row Parent { get; }
        public TaskDefinition Definition { get; }
        public Date Start { get; set; }
        public Date Notification { get; set; }
        public List<string> Description { get; } = new List<string>();
        public TaskProgress Progress { get; set; }
        public Operator Operator { get; set; }
    }

    /// <summary>A page definition: a host class that workers are registered on.</summary>
    public class DbPageDefinition : Row { }
}
