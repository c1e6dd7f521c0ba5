/*
 * Command-line tool that loads a music script from an XML project or a binary RMS file, optionally
 * renames duplicates and refreshes its data, then writes any requested XML, RMS, type-dump and
 * data outputs. Main registers an assembly resolver that serves dependencies from embedded
 * resources, then hands off to Main2. Main2 parses arguments, loads the input, transforms it and
 * writes outputs in that order. OutputWarning and the final check in Main2 share the static
 * Warnings flag, so the console pauses at the end whenever any warning was printed.
 */
using DalnoZo.Radical;
using System;
using System.Collections.Generic;
using System.IO;

namespace DalnoZo.RadMusicScriptBuilder
{
	static class Program
	{
		/// <summary>
		/// Set by OutputWarning and read only at the end of Main2, to decide whether to pause
		/// before exit.
		/// </summary>
		static bool Warnings = false;

		public static void Pause()
		{
			Console.Write("Press any key to continue . . . ");
			// Passing true hides the pressed key, so it is not echoed after the prompt.
			Console.ReadKey(true);
			Console.WriteLine();
		}

		/// <summary>
		/// Passed to FromXML.ReadProject as a callback as well as used for unrecognised arguments,
		/// so warnings from either source trigger the final pause.
		/// </summary>
		public static void OutputWarning(string Message)
		{
			Console.WriteLine(Message);
			Warnings = true;
		}

		static void Main2(string[] args)
		{
			String InputXML = null;
			Boolean NextInputXML = false;
			String InputRMS = null;
			Boolean NextInputRMS = false;
			List<String> OutputXMLs = new List<String>();
			Boolean NextOutputXML = false;
			List<String> OutputRMSs = new List<String>();
			Boolean NextOutputRMS = false;
			List<String> OutputTypes = new List<String>();
			Boolean NextOutputTypes = false;
			List<String> OutputDatas = new List<String>();
			Boolean NextOutputData = false;
			List<String> RSDPath = new List<String>();
			Boolean NextRSDPath = false;
			Boolean RenameDuplicates = false;
			Boolean NoUpdateData = false;
			Boolean IncludeStackSizes = false;
			Boolean InlineRootLogicAndEvents = true;
			Boolean ForceRedundantLogicAndEvents = false;
			Boolean IncludeGroups = false;
			Boolean Project = false;
			Boolean IncludeTreeDepths = false;
			Boolean EventMatrices = false;
			// Each "-option" that takes a value only sets a Next flag, and the following argument
			// is consumed as that value before any other matching. For example, "-outputxml
			// -project" treats "-project" as an output path, not as a switch.
			foreach (String Arg in args)
			{
				if (NextInputXML)
				{
					NextInputXML = false;
					InputXML = Arg;
				}
				else if (NextInputRMS)
				{
					NextInputRMS = false;
					InputRMS = Arg;
				}
				else if (NextOutputXML)
				{
					NextOutputXML = false;
					OutputXMLs.Add(Arg);
				}
				else if (NextOutputRMS)
				{
					NextOutputRMS = false;
					OutputRMSs.Add(Arg);
				}
				else if (NextOutputTypes)
				{
					NextOutputTypes = false;
					OutputTypes.Add(Arg);
				}
				else if (NextOutputData)
				{
					NextOutputData = false;
					OutputDatas.Add(Arg);
				}
				else if (NextRSDPath)
				{
					NextRSDPath = false;
					RSDPath.Add(Arg);
				}
				else if (File.Exists(Arg) && String.Equals(Path.GetExtension(Arg), ".rms", StringComparison.OrdinalIgnoreCase))
				{
					InputRMS = Arg;
					OutputXMLs.Add(Path.ChangeExtension(Arg, ".xml"));
				}
				else if (File.Exists(Arg) && String.Equals(Path.GetExtension(Arg), ".xml", StringComparison.OrdinalIgnoreCase))
				{
					InputXML = Arg;
					OutputRMSs.Add(Path.ChangeExtension(Arg, ".rms"));
					// The XML file's own directory is added to the search paths passed to
					// FromXML.ReadProject.
					RSDPath.Add(Path.GetDirectoryName(Arg));
				}
				else if (File.Exists(Arg) && String.Equals(Path.GetExtension(Arg), ".txt", StringComparison.OrdinalIgnoreCase))
				{
					String[] NewArgs = File.ReadAllLines(Arg);
					for (int i = 0; i < NewArgs.Length; i++)
					{
						NewArgs[i] = Environment.ExpandEnvironmentVariables(NewArgs[i]);
					}
					Main2(NewArgs);
					return;
				}
				else if (String.Equals(Arg, "-inputxml", StringComparison.Ordinal))
				{
					NextInputXML = true;
				}
				else if (String.Equals(Arg, "-inputrms", StringComparison.Ordinal))
				{
					NextInputRMS = true;
				}
				else if (String.Equals(Arg, "-outputxml", StringComparison.Ordinal))
				{
					NextOutputXML = true;
				}
				else if (String.Equals(Arg, "-outputrms", StringComparison.Ordinal))
				{
					NextOutputRMS = true;
				}
				else if (String.Equals(Arg, "-outputtypes", StringComparison.Ordinal))
				{
					NextOutputTypes = true;
				}
				else if (String.Equals(Arg, "-outputdata", StringComparison.Ordinal))
				{
					NextOutputData = true;
				}
				else if (String.Equals(Arg, "-rsdpath", StringComparison.Ordinal))
				{
					NextRSDPath = true;
				}
				else if (String.Equals(Arg, "-renameduplicates", StringComparison.Ordinal))
				{
					RenameDuplicates = true;
				}
				else if (String.Equals(Arg, "-noupdatedata", StringComparison.Ordinal))
				{
					NoUpdateData = true;
				}
				else if (String.Equals(Arg, "-includestacksizes", StringComparison.Ordinal))
				{
					IncludeStackSizes = true;
				}
				else if (String.Equals(Arg, "-noinlinerootlogicandevents", StringComparison.Ordinal))
				{
					InlineRootLogicAndEvents = false;
				}
				else if (String.Equals(Arg, "-noforceredundantlogicandevents", StringComparison.Ordinal))
				{
					ForceRedundantLogicAndEvents = false;
				}
				else if (String.Equals(Arg, "-includegroups", StringComparison.Ordinal))
				{
					IncludeGroups = true;
				}
				else if (String.Equals(Arg, "-project", StringComparison.Ordinal))
				{
					Project = true;
				}
				else if (String.Equals(Arg, "-includetreedepths", StringComparison.Ordinal))
				{
					IncludeTreeDepths = true;
				}
				else if (String.Equals(Arg, "-eventmatrices", StringComparison.Ordinal))
				{
					EventMatrices = true;
				}
				else
				{
					OutputWarning("Unrecognised command line argument \"" + Arg + "\".");
				}
			}
			MusicScript MS = new MusicScript();
			// If both inputs are given, the XML input wins and the RMS input is ignored.
			if (InputXML != null)
			{
				try
				{
					FromXML.ReadProject(MS, InputXML, RSDPath, ForceRedundantLogicAndEvents, OutputWarning);
				}
				catch (FromXML.Exception E)
				{
					Console.WriteLine(E.Message);
					Pause();
					return;
				}
			}
			else if (InputRMS != null)
			{
				try
				{
					MS.Load(InputRMS);
				}
				catch (IOException IOE) when ((IOE is FileNotFoundException) || (IOE is DirectoryNotFoundException))
				{
					Console.WriteLine("Could not find Input RMS file \"" + InputRMS + "\".");
					Pause();
					return;
				}
				catch (Exception)
				{
					Console.WriteLine("Unsupported Input RMS file \"" + InputRMS + "\".");
					Pause();
					return;
				}
			}
			else
			{
				Console.WriteLine("No input files specified.");
				Pause();
				return;
			}
			if (RenameDuplicates)
			{
				foreach (MusicScript.InstanceBlock Instance in MS.Project.Instances.Target)
				{
					// Renaming is applied only to instances whose type is of class "comp", to
					// their streams and regions.
					if (Instance.Type.Target.IsClass("comp"))
					{
						MusicScript.CompositionBlock Composition = Instance.Instance.Target.GetOtherInterface<MusicScript.CompositionBlock>();
						Utility.RenameDuplicates(Composition.Streams);
						Utility.RenameDuplicates(Composition.Regions);
					}
				}
				// After renaming, -noupdatedata is overridden, so the renamed script is always
				// passed through UpdateData.
				NoUpdateData = false;
			}
			// XML input is always updated; RMS input is updated unless -noupdatedata was given
			// without -renameduplicates.
			if (InputXML != null)
			{
				MS.UpdateData();
			}
			else if (InputRMS != null)
			{
				if (!NoUpdateData)
				{
					MS.UpdateData();
				}
			}
			foreach (String OutputXML in OutputXMLs)
			{
				if (Project)
				{
					ToXML.WriteProject(OutputXML, MS.Project, IncludeStackSizes, InlineRootLogicAndEvents, IncludeGroups, IncludeTreeDepths, EventMatrices);
				}
				else
				{
					// Without -project, only the instance named "my_comp" is written, as a
					// composition.
					MusicScript.CompositionBlock Composition = MS.Project.GetInstance("my_comp", out _).Target.GetOtherInterface<MusicScript.CompositionBlock>();
					ToXML.WriteComposition(OutputXML, Composition, IncludeStackSizes, InlineRootLogicAndEvents, IncludeGroups, IncludeTreeDepths, EventMatrices);
				}
			}
			foreach (String OutputRMS in OutputRMSs)
			{
				MS.Save(OutputRMS);
			}
			foreach (String OutputType in OutputTypes)
			{
				Utility.DumpTypes(OutputType, MS);
			}
			foreach (String OutputData in OutputDatas)
			{
				MS.SaveData(OutputData);
			}
			// Keeps the warning messages on screen until a key is pressed.
			if (Warnings)
			{
				Pause();
			}
		}

		static void Main(String[] args)
		{
			// The handler is attached before Main2 is called, because types from referenced
			// assemblies used in Main2 must be resolved when Main2 is compiled, after the handler
			// exists.
			System.AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
			Main2(args);
		}

		private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(Object sender, ResolveEventArgs args)
		{
			System.Reflection.AssemblyName AssemblyName = new System.Reflection.AssemblyName(args.Name);
			// Requests for satellite resource assemblies return null, so resource lookup falls
			// back without searching embedded resources.
			if (AssemblyName.Name.EndsWith(".resources"))
			{
				return (null);
			}
			// The resource name is the assembly name with dots replaced by underscores, so
			// "Foo.Bar" is looked up as "Foo_Bar". A missing resource returns null and leaves the
			// load to fail normally.
			Byte[] RawAssembly = (Byte[])Properties.Resources.ResourceManager.GetObject(AssemblyName.Name.Replace('.', '_'));
			if (RawAssembly == null)
			{
				return (null);
			}
			return (System.Reflection.Assembly.Load(RawAssembly));
		}
	}
}
