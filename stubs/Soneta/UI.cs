// Stand-in for the host ERP's UI, config and tool pieces (Soneta.Business.UI, Soneta.Config, Soneta.Ksiega.JPK.Procedury, Soneta.RMK) and the non-core Soneta.Business helpers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Soneta.Types;

namespace Soneta.Business
{
	/// <summary>A history feature's dated values, kept by FeatureCollection (this[name, date]).</summary>
	public class HistoryFeature
	{
		readonly FeatureCollection features;
		readonly string name;
		internal HistoryFeature(FeatureCollection features, string name, IEnumerable<Date> dates) { this.features = features; this.name = name; Dates = dates; }
		public IEnumerable<Date> Dates { get; }
		public object this[Date data] { get => features[name, data]; set => features[name, data] = value; }
	}

	public class DataAppearance
	{
		public enum FontStyleNames { Regular, Bold }
		public FontStyleNames FontStyle { get; private set; }
		public string ForeColor { get; private set; }
		public string BackColor { get; private set; }
		public void SetFontStyleFromName(FontStyleNames style) => FontStyle = style;
		public void SetForeColorFromName(string color) => ForeColor = color;
		public void SetBackColorFromName(string color) => BackColor = color;
	}

	public static class GlobalTools
	{
		public static void CommitInWorkflowWay(ITransaction t) => t.Commit();
	}
}

namespace Soneta.Business.UI
{
	public class FileDialogInfo
	{
		public string Title { get; set; }
		public string DefaultExt { get; set; }
	}
}

namespace Soneta.Config
{
	using Soneta.Business;

	public enum CfgNodeType { Module, Section }
	public enum AttributeType { Text, Int }

	/// <summary>The configuration tree, kept per database (login).</summary>
	public class CfgManager
	{
		static readonly ConditionalWeakTable<Login, CfgNode> roots = new ConditionalWeakTable<Login, CfgNode>();
		public CfgManager(Session session) { Root = roots.GetValue(session.Login, l => new CfgNode()); }
		public CfgNode Root { get; }
	}

	public class CfgNode
	{
		readonly Dictionary<string, CfgNode> nodes = new Dictionary<string, CfgNode>();
		readonly Dictionary<string, CfgAttribute> attributes = new Dictionary<string, CfgAttribute>();
		public CfgNode FindSubNode(string name, bool deep) => nodes.TryGetValue(name, out var n) ? n : null;
		public CfgNode AddNode(string name, CfgNodeType type) => nodes[name] = new CfgNode();
		public CfgAttribute FindAttribute(string name, bool deep) => attributes.TryGetValue(name, out var a) ? a : null;
		public CfgAttribute AddAttribute(string name, AttributeType type, object value) => attributes[name] = new CfgAttribute { Value = value };
	}

	public class CfgAttribute
	{
		public object Value { get; set; }
	}
}

namespace Soneta.Ksiega.JPK.Procedury
{
	/// <summary>The host's VAT procedure codes for an entry; the stand-in derives none.</summary>
	public class GenerujProceduryVATWorker
	{
		public Soneta.EwidencjaVat.VATEwidencja Dokument { get; set; }
		public void Generuj() { }
	}
}

namespace Soneta.RMK
{
	public class KosztRMK : Soneta.Business.Row { }
}
