using System;
using DRANOVIA;

/// <summary>
/// Stands in for the COM host: creates NEThdlr, holds it only through EvvirenDotNet_Interface,
/// prints a class as the host imports it and calls one of its methods.
/// </summary>
public class Program
{
	public static int Main(string[] pArgs)
	{
		if (pArgs.Length < 2)
		{
			Console.WriteLine("usage: <assemblies> <class> [<method> <arguments>...]");
			return 2;
		}
		EvvirenDotNet_Interface lHost = new NEThdlr();
		string lError = null;
		lHost.Init(0);
		int lCount = lHost.AddAssemblies(pArgs[0], ref lError);
		Console.WriteLine("AddAssemblies: " + lCount + (lError != null ? " (" + lError + ")" : ""));
		int lID = lHost.GetObjectID(pArgs[1]);
		if (lID == 0)
		{
			Console.WriteLine("Cannot find class '{0}'", pArgs[1]);
			lHost.Term();
			return 1;
		}
		string lText;
		for (int i = 0; (lText = lHost.GetMethodText(lID, i)) != null; i++)
			Console.WriteLine("method {0}: {1}", i, lText);
		for (int i = 0; (lText = lHost.GetDetails(0, lID, i)) != null; i++)
			Console.WriteLine("property {0}: {1}", i, lText);
		int rval = 0;
		if (pArgs.Length > 2)
			rval = invoke(lHost, lID, pArgs[2], pArgs[3..]);
		lHost.Term();
		return rval;
	}

	/// <summary>
	/// Calls pMethod on a new instance, or on null when none can be created, as for a static method.
	/// </summary>
	private static int invoke(EvvirenDotNet_Interface pHost, int pID, string pMethod, string[] pValues)
	{
		string lError = null;
		object lInstance = null;
		pHost.CreateObjectNoArgs(pID, ref lError, ref lInstance);
		if (lError != null)
			Console.WriteLine("CreateObjectNoArgs: {0}", lError);
		int lLine = 0;
		string lInfo;
		while ((lInfo = pHost.GetDetails(1, pID, lLine)) != null && String.Compare(lInfo.Split('!')[1], pMethod, true) != 0)
			lLine++;
		if (lInfo == null)
		{
			Console.WriteLine("Cannot find method '{0}'", pMethod);
			return 1;
		}
		object[] lArgs = new object[pValues.Length];
		pValues.CopyTo(lArgs, 0);
		object rval = null;
		short[] lOutMap;
		lError = null;
		pHost.InvokeMethod(ref lInstance, pID, lLine, 0, ref lArgs, ref lError, ref rval, out lOutMap);
		if (lError != null)
		{
			Console.WriteLine("InvokeMethod: {0}", lError);
			return 1;
		}
		Console.WriteLine("InvokeMethod: {0}", rval);
		for (int i = 0; lOutMap != null && i < lOutMap.Length; i++)
		{
			if (lOutMap[i] != 0)
				Console.WriteLine("out {0}: {1}", i, lArgs[i]);
		}
		return 0;
	}
}
