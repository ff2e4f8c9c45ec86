/*
 * Runs each NEThdlr host job through the EvvirenDotNet_Interface that start() returns, against the
 * Sample test class and the extra assemblies from SavedAssemblies. The helpers do the repeated
 * work: lineOf finds a method or property line by name, invoke resolves a Sample method and calls
 * it, and walk drains a GetObjects-style enumeration. Every test builds its own host, so no state
 * is shared between tests.
 */
namespace DRANOVIA.Tests
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using Xunit;

	/// <summary>
	/// One test a job, through NEThdlr as the host calls it.
	/// </summary>
	public class HostTests
	{
		public static EvvirenDotNet_Interface start(int pFlags = 0)
		{
			// Each test gets a fresh host, so assemblies added in one test never leak into
			// another.
			EvvirenDotNet_Interface rval = new NEThdlr();
			// Init must return 0 before any other call is made on the host.
			Assert.Equal(0, rval.Init(pFlags));
			return rval;
		}

		/// <summary>
		/// The first method (pIsMethod 1) or property (0) line whose GetDetails text has pName.
		/// </summary>
		public static int lineOf(EvvirenDotNet_Interface pHost, int pID, int pIsMethod, string pName)
		{
			string lInfo;
			// Lines are numbered from 0 and the scan stops at the first null; if no line matches,
			// the method throws instead of returning a sentinel.
			for (int i = 0; (lInfo = pHost.GetDetails(pIsMethod, pID, i)) != null; i++)
			{
				// Field 1 of the text split on '!' is the member name; for example "%7!Value!"
				// splits into "%7", "Value" and an empty string.
				if (lInfo.Split('!')[1] == pName)
					return i;
			}
			throw new Exception("no line " + pName);
		}

		public static object invoke(EvvirenDotNet_Interface pHost, object pInstance, string pMethod, ref object[] pArgs, out short[] pOutMap)
		{
			// The id is always Sample's, so invoke can only reach Sample members; a null pInstance
			// is used for static methods.
			int lID = pHost.GetObjectID(typeof(Sample).FullName);
			string lError = null;
			object rval = null;
			// pArgs is passed by ref because the host writes out-parameter values back into it,
			// and pOutMap reports which slots were written.
			pHost.InvokeMethod(ref pInstance, lID, lineOf(pHost, lID, 1, pMethod), 0, ref pArgs, ref lError, ref rval, out pOutMap);
			Assert.Null(lError);
			return rval;
		}

		public delegate string Next(ref int pNextID);

		/// <summary>
		/// All the names a GetObjects walk gives, checking that it ends with a zero id.
		/// </summary>
		public static List<string> walk(Next pNext)
		{
			List<string> rval = new List<string>();
			int lNextID = 0;
			string lName;
			// pNext advances lNextID itself; the loop only stops when it returns null.
			while ((lName = pNext(ref lNextID)) != null)
				rval.Add(lName);
			// The walk must end with the id back at 0, not just with a null name.
			Assert.Equal(0, lNextID);
			return rval;
		}

		[Fact]
		public void GetObjectsWalksTheVisibleClassesAndEndsWithNull()
		{
			EvvirenDotNet_Interface lHost = start();
			List<string> lNames = walk(lHost.GetObjects);
			// Listed names carry a NET prefix and an assembly part before the full type name.
			Assert.Contains("NET.Tests.DRANOVIA.Tests.Sample", lNames);
			Assert.Contains("NET.CoreLib.System.Object", lNames);
			// The Colour enum, though it resolves through GetEnumValue, must not appear in the
			// class walk.
			Assert.DoesNotContain(lNames, pName => pName.EndsWith(".Colour"));
		}

		[Fact]
		public void GetObjectIDNameAndTypeName()
		{
			EvvirenDotNet_Interface lHost = start();
			int lID = lHost.GetObjectID("DRANOVIA.Tests.Sample");
			Assert.NotEqual(0, lID);
			Assert.Equal("DRANOVIA.Tests.Sample", lHost.GetObjectName(lID));
			object lInstance = new Sample();
			Assert.Equal("DRANOVIA.Tests.Sample", lHost.GetTypeName(ref lInstance));
			Assert.Equal(0, lHost.GetObjectID("DRANOVIA.Tests.Missing"));
			// Id 0 is never a valid object and gives a null name.
			Assert.Null(lHost.GetObjectName(0));
			lInstance = null;
			Assert.Null(lHost.GetTypeName(ref lInstance));
		}

		[Fact]
		public void GetDetailsAndGetMethodTextDescribeLines()
		{
			EvvirenDotNet_Interface lHost = start();
			int lID = lHost.GetObjectID("DRANOVIA.Tests.Sample");
			Assert.Equal("\"!createobject!i4_c_!\"7!pValue!\"13!pName!", lHost.GetDetails(1, lID, 0));
			Assert.Equal("createobject(System.Int32 pValue,System.String pName)", lHost.GetMethodText(lID, 0));
			int lLine = lineOf(lHost, lID, 1, "TryHalf");
			// The by-ref parameter h appears as i4r in the mangled code and as System.Int32& in
			// the method text.
			Assert.Equal("\"1!TryHalf!i4_i4r_!\"7!a!\"263!h!", lHost.GetDetails(1, lID, lLine));
			Assert.Equal("System.Boolean TryHalf(System.Int32 a,System.Int32& h)", lHost.GetMethodText(lID, lLine));
			Assert.Equal("%7!Value!", lHost.GetDetails(0, lID, lineOf(lHost, lID, 0, "Value")));
			Assert.Equal("#13!Name!", lHost.GetDetails(0, lID, lineOf(lHost, lID, 0, "Name")));
			// Derived's own tokens coincide with those it inherits from Sample, in another module.
			string lError = null;
			lHost.AddAssemblies(SavedAssemblies.derived(), ref lError);
			lID = lHost.GetObjectID("Derived");
			Assert.Equal("\"1!TryHalf!i4_i4r_!\"7!a!\"263!h!", lHost.GetDetails(1, lID, lineOf(lHost, lID, 1, "TryHalf")));
			Assert.Equal("%7!Value!", lHost.GetDetails(0, lID, lineOf(lHost, lID, 0, "Value")));
		}

		[Fact]
		public void CreateObjectChoosesTheConstructorAndConvertsArguments()
		{
			EvvirenDotNet_Interface lHost = start();
			int lID = lHost.GetObjectID("DRANOVIA.Tests.Sample");
			string lError = null;
			object lInstance = null;
			// The string "12" is converted to the Int32 parameter; "twelve" cannot be, so the call
			// sets an error and resets the instance to null.
			lHost.CreateObject(lID, new object[] { "12", "x" }, ref lError, ref lInstance);
			Assert.Null(lError);
			Assert.Equal(12, ((Sample)lInstance).Value);
			Assert.Equal("x", ((Sample)lInstance).Name);
			lHost.CreateObject(lID, new object[] { "twelve", "x" }, ref lError, ref lInstance);
			Assert.NotNull(lError);
			Assert.Null(lInstance);
			// The parameterless constructor is chosen here, which leaves Name as "none".
			lHost.CreateObjectNoArgs(lID, ref lError, ref lInstance);
			Assert.Null(lError);
			Assert.Equal("none", ((Sample)lInstance).Name);
			lHost.CreateObjectNoArgs(0, ref lError, ref lInstance);
			Assert.Equal("Cannot find object", lError);
			Assert.Null(lInstance);
		}

		[Fact]
		public void InvokeMethodMatchesOverloadsWritesOutArgumentsAndCallsStatics()
		{
			EvvirenDotNet_Interface lHost = start();
			short[] lOutMap;
			object[] lArgs = { 2.5 };
			// A double argument selects the double overload of kind.
			Assert.Equal("double", invoke(lHost, new Sample(), "kind", ref lArgs, out lOutMap));
			lArgs = new object[] { 7, 0 };
			// TryHalf(7, h) returns false but still writes 7 / 2 = 3 into slot 1, and the out map
			// marks only that slot.
			Assert.Equal(false, invoke(lHost, new Sample(), "TryHalf", ref lArgs, out lOutMap));
			Assert.Equal(3, lArgs[1]);
			Assert.Equal(new short[] { 0, 1 }, lOutMap);
			lArgs = new object[] { 21 };
			// Twice is static, so a null instance is accepted; 21 gives 42.
			Assert.Equal(42, invoke(lHost, null, "Twice", ref lArgs, out lOutMap));
		}

		[Fact]
		public void FindMatchingGivesTheMangledNameOfTheBestOverload()
		{
			EvvirenDotNet_Interface lHost = start();
			int lID = lHost.GetObjectID("DRANOVIA.Tests.Sample");
			string lName = null;
			// An Int32 argument makes FindMatching pick kind(Int32); it returns that line and its
			// mangled name.
			int lLine = lHost.FindMatching(lID, lineOf(lHost, lID, 1, "kind"), new object[] { 2 }, ref lName);
			Assert.Equal("$kind{i4}", lName);
			Assert.Equal("System.String kind(System.Int32 a)", lHost.GetMethodText(lID, lLine));
		}

		[Fact]
		public void PropertiesAreReadWrittenAndRefusedWhenReadOnly()
		{
			EvvirenDotNet_Interface lHost = start();
			int lID = lHost.GetObjectID("DRANOVIA.Tests.Sample");
			int lValue = lineOf(lHost, lID, 0, "Value"), lName = lineOf(lHost, lID, 0, "Name");
			object lInstance = new Sample();
			string lError = null;
			object lResult = null;
			// The string "42" is converted to Int32 on write; a return of 0 means success.
			Assert.Equal(0, lHost.SetProperty(ref lInstance, lID, lValue, new object[] { "42" }, ref lError));
			Assert.Null(lError);
			lHost.GetProperty(ref lInstance, lID, lValue, null, ref lError, ref lResult);
			Assert.Equal(42, lResult);
			// Writable Value reports flags 3, while read-only Name reports 1.
			Assert.Equal(3, lHost.GetPropertyFlags(lID, lValue));
			Assert.Equal(1, lHost.GetPropertyFlags(lID, lName));
			// A refused write returns 1, sets the error text and leaves Name unchanged.
			Assert.Equal(1, lHost.SetProperty(ref lInstance, lID, lName, new object[] { "y" }, ref lError));
			Assert.Equal("Property doesn't have write permission", lError);
			Assert.Equal("none", ((Sample)lInstance).Name);
		}

		[Fact]
		public void GetEnumValueFindsFrameworkAndLoadedEnums()
		{
			EvvirenDotNet_Interface lHost = start();
			object lValue = null;
			lHost.GetEnumValue("System.DayOfWeek.Friday", ref lValue);
			Assert.Equal(DayOfWeek.Friday, lValue);
			lHost.GetEnumValue("DRANOVIA.Tests.Colour.Green", ref lValue);
			Assert.Equal(Colour.Green, lValue);
			// An unknown member name sets the output to null rather than leaving the previous
			// value.
			lHost.GetEnumValue("DRANOVIA.Tests.Colour.Blue", ref lValue);
			Assert.Null(lValue);
		}

		[Fact]
		public void AddAssembliesCountsLoadsAndReportsErrors()
		{
			EvvirenDotNet_Interface lHost = start();
			string lLibrary = typeof(NEThdlr).Assembly.Location;
			string lMissing = Path.Combine(Path.GetTempPath(), "missing.dll");
			string lError = null;
			Assert.Equal(0, lHost.GetObjectID("LinkList"));
			// Five entries yield a count of 3: the missing file fails and the repeated library
			// path adds no second set of names, as the Single checks below confirm.
			Assert.Equal(3, lHost.AddAssemblies(SavedAssemblies.orphan() + "," + lLibrary + "," + lLibrary + "," + typeof(Sample).Assembly.Location + "," + lMissing, ref lError));
			Assert.Contains("missing.dll", lError);
			// The error text must mention both the missing file and "Gone".
			Assert.Contains("Gone", lError);
			Assert.NotEqual(0, lHost.GetObjectID("LinkList"));
			List<string> lNames = walk(lHost.GetObjects);
			Assert.Single(lNames, pName => pName == "NET.DRANOVIA.LinkList");
			Assert.Single(lNames, pName => pName == "NET.Tests.DRANOVIA.Tests.Sample");
		}

		[Fact]
		public void GetBaseFolderGivesTheCoreLibraryFolder()
		{
			Assert.Equal(Path.GetDirectoryName(typeof(object).Assembly.Location), start().GetBaseFolder());
		}
	}
}
