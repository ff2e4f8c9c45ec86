/*
 * Checks the rules the host jobs depend on: overload scoring, argument conversion, mangled type
 * codes, assembly naming, LinkList removal, and how a GetObjects walk spans several assemblies.
 */
namespace DRANOVIA.Tests
{
	using System.Collections.Generic;
	using Xunit;

	/// <summary>
	/// The rules the jobs rest on.
	/// </summary>
	public class RuleTests
	{
		[Fact]
		public void OverloadScoringPrefersCharForOneCharacterAndCharArrayForLonger()
		{
			EvvirenDotNet_Interface lHost = HostTests.start();
			short[] lOutMap;
			object[] lArgs = { "a" };
			// A one-character string scores best against the char overload; a longer string scores
			// best against char[].
			Assert.Equal("char", HostTests.invoke(lHost, new Sample(), "letter", ref lArgs, out lOutMap));
			lArgs = new object[] { "abc" };
			Assert.Equal("chars", HostTests.invoke(lHost, new Sample(), "letter", ref lArgs, out lOutMap));
		}

		[Fact]
		public void ArgumentsAreConvertedToEnumsArraysAndChars()
		{
			EvvirenDotNet_Interface lHost = HostTests.start();
			short[] lOutMap;
			object[] lArgs = { 2 };
			// An int is converted to the enum parameter type, an int[] feeds a numeric array
			// parameter, and an empty string is still accepted for code.
			Assert.Equal(Colour.Green, HostTests.invoke(lHost, new Sample(), "paint", ref lArgs, out lOutMap));
			lArgs = new object[] { new int[] { 1, 2, 3 } };
			Assert.Equal(6.0, HostTests.invoke(lHost, new Sample(), "sum", ref lArgs, out lOutMap));
			lArgs = new object[] { "" };
			Assert.Equal(0, HostTests.invoke(lHost, new Sample(), "code", ref lArgs, out lOutMap));
		}

		[Fact]
		public void MangledTypeCodesCarryArrayAndReferenceSuffixes()
		{
			NETmgr lManager = new NETmgr(0);
			// Arrays add an a suffix and by-ref types add an r suffix; an enum is coded by its
			// short name.
			Assert.Equal("i4a", lManager.getMangledType(typeof(int[])));
			Assert.Equal("f8r", lManager.getMangledType(typeof(double).MakeByRefType()));
			Assert.Equal("Colour", lManager.getMangledType(typeof(Colour)));
			Assert.Equal("o", lManager.getMangledType(typeof(object)));
		}

		[Fact]
		public void EvvirenNameIsTheLastPartOfTheFileName()
		{
			// Only the file path decides the name: "My.Tools.dll" drops the extension and keeps
			// the last dot-separated part, "Tools".
			NETasm lAssembly = new NETasm(new NETmgr(0), "System.Runtime", null, 0, "C:\\lib\\My.Tools.dll");
			Assert.Equal("Tools", lAssembly.getEvvirenName());
		}

		[Fact]
		public void LinkListDelRemovesTheHeadOrALinkInTheMiddle()
		{
			object lFirst = "first", lMiddle = "middle", lLast = "last";
			// add puts each object at the head, so the chain reads first, middle, last.
			LinkList lChain = LinkList.add(LinkList.add(LinkList.add(null, lLast), lMiddle), lFirst);
			// Deleting the head returns the next link as the new head.
			LinkList lRest = LinkList.del(lChain, lFirst);
			Assert.Same(lMiddle, lRest.getObject());
			// Deleting a middle link keeps the same head and links first directly to last.
			Assert.Same(lChain, LinkList.del(lChain, lMiddle));
			Assert.Same(lLast, lChain.getNext().getObject());
		}

		[Fact]
		public void GetObjectsMovesOnFromOneAssemblyToTheNext()
		{
			NETmgr lManager = new NETmgr(0);
			string lError = null;
			// Both library paths load, giving a count of 2.
			Assert.Equal(2, lManager.addAssemblies(typeof(NEThdlr).Assembly.Location + "," + typeof(Sample).Assembly.Location, ref lError));
			List<string> lNames = HostTests.walk(lManager.getObjects);
			// The walk starts in the NEThdlr library's assembly and continues into Sample's,
			// instead of stopping at the end of the first one.
			Assert.StartsWith("NET.DRANOVIA.", lNames[0]);
			Assert.Contains("NET.Tests.DRANOVIA.Tests.Sample", lNames);
		}
	}
}
