// A stand-in for the DalnoZo.Radical library, which cannot be had here. It keeps each instance of a
// project as an XML element tree, and stores an RMS file as that tree in a small binary form of its own.
// It keeps no logic trees, so the stack size, logic, event, group and tree depth options change nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace DalnoZo.Radical
{
	public class MusicScript
	{
		static readonly Byte[] Header = "RMS-STAND-IN"u8.ToArray();

		public ProjectBlock Project = new ProjectBlock();
		// The compiled form of the project, as loaded or as last rebuilt by UpdateData.
		Byte[] Data;

		public record Reference<T>(T Target);

		public record TypeBlock(String Name)
		{
			public Boolean IsClass(String ClassName)
			{
				return (Name == ClassName);
			}
		}

		public class Block
		{
			public XElement Element;

			public T GetOtherInterface<T>() where T : Block, new()
			{
				return (new T { Element = Element });
			}
		}

		public class CompositionBlock : Block
		{
			public List<XElement> Streams => Element.Elements("Stream").ToList();
			public List<XElement> Regions => Element.Elements("Region").ToList();
		}

		public class InstanceBlock(String Name, String TypeName, XElement Element)
		{
			public String Name = Name;
			public Reference<TypeBlock> Type = new Reference<TypeBlock>(new TypeBlock(TypeName));
			public Reference<Block> Instance = new Reference<Block>(new Block { Element = Element });
		}

		public class ProjectBlock
		{
			public Reference<List<InstanceBlock>> Instances = new Reference<List<InstanceBlock>>(new List<InstanceBlock>());

			public Reference<Block> GetInstance(String Name, out Int32 Index)
			{
				Index = Instances.Target.FindIndex(Instance => Instance.Name == Name);
				return (Index < 0 ? null : Instances.Target[Index].Instance);
			}
		}

		public void UpdateData()
		{
			MemoryStream Stream = new MemoryStream();
			BinaryWriter Writer = new BinaryWriter(Stream);
			Writer.Write(Project.Instances.Target.Count);
			foreach (InstanceBlock Instance in Project.Instances.Target)
			{
				Writer.Write(Instance.Name);
				Writer.Write(Instance.Type.Target.Name);
				WriteElement(Writer, Instance.Instance.Target.Element);
			}
			Data = Stream.ToArray();
		}

		static void WriteElement(BinaryWriter Writer, XElement Element)
		{
			Writer.Write(Element.Name.ToString());
			Writer.Write(Element.Attributes().Count());
			foreach (XAttribute Attribute in Element.Attributes())
			{
				Writer.Write(Attribute.Name.ToString());
				Writer.Write(Attribute.Value);
			}
			Writer.Write(Element.Elements().Count());
			foreach (XElement Child in Element.Elements())
			{
				WriteElement(Writer, Child);
			}
			if (!Element.HasElements)
			{
				Writer.Write(Element.Value);
			}
		}

		static XElement ReadElement(BinaryReader Reader)
		{
			XElement Element = new XElement(Reader.ReadString());
			for (Int32 Count = Reader.ReadInt32(); Count > 0; Count--)
			{
				Element.SetAttributeValue(Reader.ReadString(), Reader.ReadString());
			}
			Int32 Children = Reader.ReadInt32();
			for (Int32 Count = Children; Count > 0; Count--)
			{
				Element.Add(ReadElement(Reader));
			}
			String Text = (Children == 0) ? Reader.ReadString() : "";
			if (Text.Length > 0)
			{
				Element.Value = Text;
			}
			return (Element);
		}

		public void Load(String Path)
		{
			Byte[] Contents = File.ReadAllBytes(Path);
			if (!Contents.AsSpan().StartsWith(Header))
			{
				throw new InvalidDataException("\"" + Path + "\" is not an RMS file.");
			}
			Data = Contents[Header.Length..];
			BinaryReader Reader = new BinaryReader(new MemoryStream(Data));
			Project = new ProjectBlock();
			for (Int32 Count = Reader.ReadInt32(); Count > 0; Count--)
			{
				Project.Instances.Target.Add(new InstanceBlock(Reader.ReadString(), Reader.ReadString(), ReadElement(Reader)));
			}
		}

		public void Save(String Path)
		{
			File.WriteAllBytes(Path, [.. Header, .. Data]);
		}

		public void SaveData(String Path)
		{
			File.WriteAllBytes(Path, Data);
		}
	}

	public static class FromXML
	{
		public class Exception(String Message) : System.Exception(Message)
		{
		}

		public static void ReadProject(MusicScript MS, String Path, List<String> RSDPath, Boolean ForceRedundantLogicAndEvents, Action<String> Warning)
		{
			XElement Root = Load(Path);
			foreach (XElement RSDFile in Root.Descendants("RSDFile"))
			{
				String Name = (String)RSDFile.Attribute("Name");
				String Found = RSDPath.Select(Folder => System.IO.Path.Combine(Folder, Name)).FirstOrDefault(File.Exists);
				if (Found != null)
				{
					RSDFile.SetAttributeValue("Size", new FileInfo(Found).Length);
				}
				else if (RSDFile.Attribute("Size") == null)
				{
					Warning("Could not find RSD file \"" + Name + "\".");
				}
			}
			List<MusicScript.InstanceBlock> Instances = MS.Project.Instances.Target;
			Instances.Clear();
			if (Root.Name == "Project")
			{
				foreach (XElement Instance in Root.Elements("Instance"))
				{
					Instances.Add(new MusicScript.InstanceBlock((String)Instance.Attribute("Name"), (String)Instance.Attribute("Type"), Instance.Elements().FirstOrDefault()));
				}
			}
			else
			{
				Instances.Add(new MusicScript.InstanceBlock("my_comp", "comp", Root));
			}
		}

		// Reads an XML file, with each Include replaced by the children of the root of the file it names.
		static XElement Load(String Path)
		{
			XElement Root;
			try
			{
				Root = XElement.Load(Path);
			}
			catch (System.Exception E) when ((E is IOException) || (E is XmlException) || (E is UnauthorizedAccessException))
			{
				throw new Exception("Could not read XML file \"" + Path + "\": " + E.Message);
			}
			foreach (XElement Include in Root.Descendants("Include").ToList())
			{
				Include.ReplaceWith(Load(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), (String)Include.Attribute("Path"))).Elements());
			}
			return (Root);
		}
	}

	public static class ToXML
	{
		public static void WriteComposition(String Path, MusicScript.CompositionBlock Composition, Boolean IncludeStackSizes, Boolean InlineRootLogicAndEvents, Boolean IncludeGroups, Boolean IncludeTreeDepths, Boolean EventMatrices)
		{
			Composition.Element.Save(Path);
		}

		public static void WriteProject(String Path, MusicScript.ProjectBlock Project, Boolean IncludeStackSizes, Boolean InlineRootLogicAndEvents, Boolean IncludeGroups, Boolean IncludeTreeDepths, Boolean EventMatrices)
		{
			new XElement("Project", Project.Instances.Target.Select(Instance => new XElement("Instance", new XAttribute("Name", Instance.Name), new XAttribute("Type", Instance.Type.Target.Name), Instance.Instance.Target.Element))).Save(Path);
		}
	}

	public static class Utility
	{
		// Gives each element whose Name repeats an earlier one the first free name of Name_2, Name_3 and so on.
		public static void RenameDuplicates(List<XElement> Elements)
		{
			HashSet<String> Taken = Elements.Select(Element => (String)Element.Attribute("Name")).ToHashSet();
			HashSet<String> Seen = new HashSet<String>();
			foreach (XElement Element in Elements)
			{
				String Name = (String)Element.Attribute("Name");
				if (!Seen.Add(Name))
				{
					Int32 Number = 2;
					while (!Taken.Add(Name + "_" + Number))
					{
						Number++;
					}
					Element.SetAttributeValue("Name", Name + "_" + Number);
				}
			}
		}

		// Writes a line for each element name in the project, with the attribute names seen on it.
		public static void DumpTypes(String Path, MusicScript MS)
		{
			IEnumerable<XElement> Elements = MS.Project.Instances.Target.SelectMany(Instance => Instance.Instance.Target.Element.DescendantsAndSelf());
			File.WriteAllLines(Path, Elements.GroupBy(Element => Element.Name.ToString()).Select(Group => Group.Key + ":" + String.Concat(Group.SelectMany(Element => Element.Attributes()).Select(Attribute => " " + Attribute.Name).Distinct())));
		}
	}
}
