/*
 * Each test writes its input files into a temporary folder, runs RadMusicScriptBuilder.dll through
 * the dotnet host with that folder as the working directory, and then checks what the program
 * wrote there. Because the working directory is that folder, bare file names in the arguments
 * resolve inside it. xUnit makes a new instance for each test, so each test gets its own folder,
 * which Dispose removes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace DalnoZo.RadMusicScriptBuilder.Tests
{
	// Runs the built program as a user does, in a fresh folder, and reads the files and output it leaves.
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// All four elements are named "a" and only the first Stream has an extra attribute, so the
		/// tests can see which element keeps its name and how attributes from different elements
		/// are combined.
		/// </summary>
		const String Composition = "<Composition><Stream Name=\"a\" Beat=\"1\" /><Stream Name=\"a\" /><Region Name=\"a\" /><Region Name=\"a\" /></Composition>";
		readonly String Folder = Directory.CreateTempSubdirectory().FullName;

		public void Dispose()
		{
			Directory.Delete(Folder, true);
		}

		String Write(String Name, String Text)
		{
			File.WriteAllText(Path.Combine(Folder, Name), Text);
			return (Name);
		}

		String Read(String Name)
		{
			// Reloading the file and printing it unformatted makes the comparison ignore any
			// indentation the program writes.
			return (XElement.Load(Path.Combine(Folder, Name)).ToString(SaveOptions.DisableFormatting));
		}

		String Run(params String[] Arguments)
		{
			ProcessStartInfo Start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			Start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RadMusicScriptBuilder.dll"));
			foreach (String Argument in Arguments)
			{
				Start.ArgumentList.Add(Argument);
			}
			using Process Child = Process.Start(Start);
			// Standard output is read to its end before waiting for exit; only standard output is
			// returned.
			String Output = Child.StandardOutput.ReadToEnd();
			Child.WaitForExit();
			return (Output);
		}

		[Fact]
		public void XmlBecomesRmsAndBack()
		{
			Directory.CreateDirectory(Path.Combine(Folder, "inc"));
			Write("inc/more.xml", "<More><Region Name=\"r\"><Beat>1</Beat></Region><Include Path=\"deep.xml\" /></More>");
			Write("inc/deep.xml", "<Deep><Region Name=\"q\" /></Deep>");
			Write("s.rsd", "12345");
			// With no switches, the program is expected to write x.rms beside x.xml. Deleting
			// x.xml then makes the second run recreate it from x.rms alone. The result should have
			// the nested include resolved relative to inc, and the RSDFile should carry the
			// five-byte size of s.rsd.
			Run(Write("x.xml", "<Composition><Stream Name=\"a\" /><Include Path=\"inc/more.xml\" /><RSDFile Name=\"s.rsd\" /></Composition>"));
			File.Delete(Path.Combine(Folder, "x.xml"));
			Run("x.rms");
			Assert.Equal("<Composition><Stream Name=\"a\" /><Region Name=\"r\"><Beat>1</Beat></Region><Region Name=\"q\" /><RSDFile Name=\"s.rsd\" Size=\"5\" /></Composition>", Read("x.xml"));
		}

		[Fact]
		public void ProjectFormIsReadBack()
		{
			Run("-inputxml", Write("c.xml", Composition), "-project", "-outputxml", "p.xml");
			Assert.Equal("<Project><Instance Name=\"my_comp\" Type=\"comp\">" + Composition + "</Instance></Project>", Read("p.xml"));
			Run("-inputxml", "p.xml", "-outputxml", "back.xml");
			Assert.Equal(Composition, Read("back.xml"));
		}

		[Fact]
		public void TypesAreListed()
		{
			Run("-inputxml", Write("c.xml", Composition), "-outputtypes", "t.txt");
			Assert.Equal(["Composition:", "Stream: Name Beat", "Region: Name"], File.ReadAllLines(Path.Combine(Folder, "t.txt")));
		}

		[Fact]
		public void DataIsTheCompiledBodyOfTheRms()
		{
			Run(Write("c.xml", Composition), "-outputdata", "c.dat");
			Byte[] Data = File.ReadAllBytes(Path.Combine(Folder, "c.dat"));
			Assert.NotEmpty(Data);
			// The data file must match the tail of c.rms byte for byte.
			Assert.Equal(Data, File.ReadAllBytes(Path.Combine(Folder, "c.rms"))[^Data.Length..]);
		}

		[Fact]
		public void DuplicatesAreRenamedInTheSavedRms()
		{
			Run(Write("c.xml", Composition));
			Run("-inputrms", "c.rms", "-renameduplicates", "-noupdatedata", "-outputrms", "d.rms");
			Run("d.rms");
			// The first Stream and the first Region keep "a", and the second of each becomes
			// "a_2", so Streams and Regions are renamed separately.
			Assert.Equal("<Composition><Stream Name=\"a\" Beat=\"1\" /><Stream Name=\"a_2\" /><Region Name=\"a\" /><Region Name=\"a_2\" /></Composition>", Read("d.xml"));
		}

		[Fact]
		public void ArgumentsComeFromATextFile()
		{
			Write("c.xml", Composition);
			// The variable is set in this process so that the child inherits it and can expand
			// %RMS_TEST_NAME% from the lines of args.txt.
			Environment.SetEnvironmentVariable("RMS_TEST_NAME", "c");
			Run(Write("args.txt", "-inputxml\n%RMS_TEST_NAME%.xml\n-outputxml\nout.xml"));
			Assert.Equal(Composition, Read("out.xml"));
		}

		[Theory]
		[InlineData("No input files specified.")]
		[InlineData("Could not find Input RMS file \"none.rms\".", "-inputrms", "none.rms")]
		[InlineData("Unsupported Input RMS file \"bad.rms\".", "bad.rms")]
		[InlineData("Could not read XML file \"bad.xml\"", "bad.xml")]
		[InlineData("Unrecognised command line argument \"-bogus\".", "-bogus")]
		public void ErrorsAreReported(String Message, params String[] Arguments)
		{
			Write("bad.rms", "not an RMS file");
			Write("bad.xml", "<Composition>");
			// The message only has to appear somewhere in standard output. For bad.xml, only the
			// start of the message is checked, because the parser's own text follows it.
			Assert.Contains(Message, Run(Arguments));
		}
	}
}
