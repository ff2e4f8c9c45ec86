/*
 * Loads an assembly by reflection, keeps its visible types as NETobj entries, and for one type
 * numbers its constructors and public methods as "lines" that can be looked up, rendered as text
 * and matched against runtime arguments. NETasm loads the assembly by file path or by name,
 * filters its types through IsVisible, and gives each kept type an ID from the manager. NETfuncs
 * is built from one NETobj and stores a metadata token per line; later calls fetch the member
 * again by that token. findMatching returns a line in the same numbering that getName, getText and
 * getInfo accept. LinkList is a separate singly linked chain whose head changes as items are added
 * or removed.
 */
using System;
using System.Reflection;

public class LinkList
{
	private LinkList mNext;
	private object mObject;

	public LinkList()
	{
		mNext = null;
	}

	public LinkList getNext()
	{
		return mNext;
	}

	public object getObject()
	{
		return mObject;
	}

	/// <summary>
	/// Prepends, so the new link becomes the head and the caller must keep the returned value;
	/// passing null starts a new chain.
	/// </summary>
	public static LinkList add(LinkList pPrevLnk, object pObj)
	{
		LinkList lNewLink = new LinkList();
		lNewLink.mObject = pObj;
		lNewLink.mNext = pPrevLnk;
		return lNewLink;
	}

	/// <summary>
	/// Finds the first link holding the same reference, unlinks it and returns the head the caller
	/// should now keep. For the chain C-&gt;B-&gt;A, deleting C returns B, while deleting B returns
	/// C. When nothing matches, the chain is returned unchanged.
	/// </summary>
	public static LinkList del(LinkList pStartChain, object pObj)
	{
		LinkList lStart = pStartChain;
		LinkList lPrev = null;
		for (; lStart != null; lStart = lStart.getNext())
		{
			if (lStart.getObject() == pObj)
			{
				lStart.mObject = null;
				if (lPrev != null)
				{
					lPrev.mNext = lStart.getNext();
					return pStartChain;
				}
				return lStart.getNext();
			}
			lPrev = lStart;
		}
		return pStartChain;
	}
}

public class NETasm
{
	private string mAssemblyInternalName;
	private NETmgr mManager;
	private string mAssembly;
	private System.Version mVersion;
	private NETobj[] mObjs;
	private int mID;
	/// <summary>
	/// Only Public is set, with no NonPublic, so IsVisible rejects every non-public type.
	/// </summary>
	private System.Reflection.BindingFlags mFlags;
	private bool showClasses, showInterfaces, showEnums;
	private int mLoadType;

	public NETasm(NETmgr pManager, string pAsmName, System.Version pVersion, int pLoadType, string pInternalName)
	{
		mFlags = System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public;
		showClasses = true; showInterfaces = showEnums = false; /* defaults */
		mLoadType = pLoadType;
		mManager = pManager;
		mAssembly = pAsmName;
		mVersion = pVersion;
		// Tries the load once so that a bad name or path fails the constructor before an ID is
		// taken from the manager.
		// Load type 1 treats the name as a file path; any other value treats it as an assembly
		// name.
		if (mLoadType == 1)
			System.Reflection.Assembly.LoadFrom(mAssembly);
		else
			System.Reflection.Assembly.Load(mAssembly);
		mID = mManager.getNextID();
		mAssemblyInternalName = pInternalName;
	}

	/// <summary>
	/// Strips a .dll or .exe extension, matched case-insensitively, then keeps the text after the
	/// last backslash and then after the last dot. For example, "C:\lib\My.Tools.dll" gives
	/// "C:\lib\My.Tools", then "My.Tools", then "Tools". Each cut needs a position above 0, so a
	/// match at the very start is left in place.
	/// </summary>
	public string getEvvirenName()
	{
		string lAsm = mAssemblyInternalName;
		/* remove .dll */
		string lUpper = lAsm.ToUpper();
		int lPos = lUpper.LastIndexOf(".DLL");
		if (lPos > 0)
			lAsm = lAsm.Substring(0, lPos);
		lUpper = lAsm.ToUpper();
		lPos = lUpper.LastIndexOf(".EXE");
		if (lPos > 0)
			lAsm = lAsm.Substring(0, lPos);
		/* just want the last bit */
		lPos = lAsm.LastIndexOf('\\');
		if (lPos > 0)
			lAsm = lAsm.Substring(lPos + 1);
		lPos = lAsm.LastIndexOf('.');
		if (lPos > 0)
			lAsm = lAsm.Substring(lPos+1);
		return lAsm;
	}

	public string getName()
	{
		return mAssembly;
	}

	public int getID()
	{
		return mID;
	}

	public int getLoadType()
	{
		return mLoadType;
	}

	public string getInternalName()
	{
		return mAssemblyInternalName;
	}

	/// <summary>
	/// The tests run in order and the first one that applies rejects the type. A public struct is
	/// neither class, interface nor enum, so it passes.
	/// </summary>
	public bool IsVisible(System.Type t)
	{
		if (t.IsSpecialName == true)
			return false;
		else if ((t.IsNotPublic == true) && ((mFlags & System.Reflection.BindingFlags.NonPublic) != System.Reflection.BindingFlags.NonPublic))
			return false;
		else if ((t.IsPublic == true) && ((mFlags & System.Reflection.BindingFlags.Public) != System.Reflection.BindingFlags.Public))
			return false;
		else if ((t.IsClass == true) && (showClasses == false))
			return false;
		else if ((t.IsInterface == true) && (showInterfaces == false))
			return false;
		else if ((t.IsEnum == true) && (showEnums == false))
			return false;
		else if (t.ToString().IndexOf("PrivateImplementationDetails") != -1)
			return false;
		else
			return true;
	}

	/// <summary>
	/// Counts visible types in a first pass to size the array, then fills it in a second pass in
	/// the same order. Only the load itself is inside the try, so an exception from GetTypes
	/// reaches the caller.
	/// </summary>
	public bool load()
	{
		if (mManager.isDebug() == true) {
			string lMsg = "Assembly '{0}' Version {1}";
			String lVersion = mVersion.ToString();
			mManager.msg(0, lMsg, new object[] { mAssembly, lVersion });
		}
		Assembly lAsm;
		System.Type[] lTypes;
		int i;
		int lCount;
		try
		{
			if (mLoadType == 1)
				lAsm = Assembly.LoadFrom(mAssembly);
			else
				lAsm = Assembly.Load(mAssembly);
		}
		catch (System.Exception e)
		{
			mManager.msg(9, "Exception loading '{0}' - '{1}'", new object[] { mAssembly, e.Message });
			return false;
		}
		lTypes = lAsm.GetTypes();
		lCount = 0;
		foreach (System.Type lType in lTypes)
		{
			if (IsVisible(lType) == true)
				lCount++;
		}
		// mObjs is assigned only here, so find, getObj and getObjFromID need a successful load
		// first.
		mObjs = new NETobj[lCount];
		i = 0;
		foreach (System.Type lType in lTypes) {
			if (IsVisible(lType) == true) {
				// The index i++ is evaluated before the right side, so the object stored at index
				// 0 gets getID(mID, 1). IDs are therefore 1-based, which is what getObjFromID
				// expects.
				mObjs[i++] = new NETobj(this, lType, mManager.getID(mID, i));
			}
			else if (mManager.isDebug() == true) {
				string lFlags = "SPEC="+lType.IsSpecialName+",";
				lFlags = lFlags + "NPUB="+lType.IsNotPublic+",";
				lFlags = lFlags + "PUB="+lType.IsPublic+",";
				lFlags = lFlags + "CLS="+lType.IsClass+",";
				lFlags = lFlags + "INT="+lType.IsInterface+",";
				lFlags = lFlags + "ENUM="+lType.IsEnum;
				mManager.msg(0, "->Type '{0}' ignored as it is private (Flags={1})", new object[] { lType.ToString(), lFlags });
			}
		}
		return true;
	}

	public NETmgr manager()
	{
		return mManager;
	}

	/// <summary>
	/// Compares against each type's full name from ToString and returns the first match, or null.
	/// </summary>
	public NETobj find(string pObjName)
	{
		int lCount = 0;
		for (lCount=0; lCount < mObjs.Length; lCount++) {
			string lName = mObjs[lCount].getType().ToString();
			if (pObjName.CompareTo(lName) == 0) {
				return mObjs[lCount];
			}
		}
		return null;
	}

	/// <summary>
	/// Takes a 0-based position into the array built by load.
	/// </summary>
	public NETobj getObj(int pNum)
	{
		if ((pNum >= 0) && (pNum < mObjs.Length))
			return mObjs[pNum];
		else
			return null;
	}

	/// <summary>
	/// Takes the 1-based number used when IDs were assigned, so 1 returns the first object.
	/// </summary>
	public NETobj getObjFromID(int pNum)
	{
		if ((pNum > 0) && (pNum <= mObjs.Length))
			return mObjs[pNum-1];
		else
			return null;
	}
}

public class NETfuncs
{
	private NETobj mObject;
	private int mConstructorCount;
	private int mMethodCount;
	private int[] mMetaDataID;
	private Module[] mModules;
	private string[] mMethodNames;

	public NETfuncs(NETobj pObject)
	{
		mObject = pObject;
		MemberInfo[] lConstructors = mObject.getType().GetConstructors();
		MemberInfo[] lMethods = mObject.getType().GetMethods();
		mMethodCount = lMethods.Length;
		mConstructorCount = lConstructors.Length;
		// Line numbering: constructors take lines 0 to ctorCount-1, and methods follow, so with 2
		// constructors the first method is line 2. Metadata tokens are stored rather than the
		// member objects, so later lookups must search GetConstructors/GetMethods again by token;
		// an inherited method may come from another module, so a method's module is kept too.
		mMetaDataID = new int[mMethodCount + mConstructorCount + 1];
		mModules = new Module[mMethodCount + mConstructorCount + 1];
		mMethodNames = new String[mMethodCount + 1];
		int i = 0;
		foreach (MemberInfo lCtor in lConstructors)
			mMetaDataID[i++] = lCtor.MetadataToken;
		foreach (MemberInfo lMethod in lMethods)
		{
			// i continues on from the constructor count, so i minus that count is the method's
			// 0-based position. Module slots for constructors stay null.
			mMethodNames[i - mConstructorCount] = lMethod.Name;
			mModules[i] = lMethod.Module;
			mMetaDataID[i++] = lMethod.MetadataToken;
		}
		if (mObject.manager().isDebug() == true) {
			i = 0;
			foreach (MemberInfo lCtor in lConstructors)
			{
				mObject.manager().msg(0, " ->Constructor {1} '{0}'", new object[] { lCtor.ToString(), i });
				i++;
			}
			i = 0;
			foreach (MemberInfo lMethod in lMethods)
			{
				mObject.manager().msg(0, " ->Method {1} '{0}'", new object[] { lMethod.ToString(), (lConstructors.Length+i) });
				i++;
			}
		}
	}

	/// <summary>
	/// Returns null for any line at or above the constructor count, or when no constructor has the
	/// stored token.
	/// </summary>
	public ConstructorInfo getConstructorInfo(int pLine)
	{
		if (pLine < mConstructorCount)
		{
			ConstructorInfo[] lConstructors = mObject.getType().GetConstructors();
			int lToken = mMetaDataID[pLine];
			foreach (ConstructorInfo lCtor in lConstructors)
			{
				if (lToken == lCtor.MetadataToken)
				{
					return lCtor;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Matches on both token and module because a metadata token is only unique within its module.
	/// </summary>
	public MethodInfo getMethodInfo(int pLine)
	{
		if (pLine >= mConstructorCount)
		{
			MethodInfo[] lMethods = mObject.getType().GetMethods();
			int lToken = mMetaDataID[pLine];
			foreach (MethodInfo lMethod in lMethods)
			{
				if (lToken == lMethod.MetadataToken && mModules[pLine] == lMethod.Module)
				{
					return lMethod;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Without mangling, a constructor gives an empty name and a method gives its stored name. With
	/// mangling the result is "$" plus the lowercased name, plus "{…}" listing each parameter's
	/// mangled type separated by "_". A constructor becomes "$createobject", and a method Add with
	/// two parameters becomes "$add{X_Y}".
	/// </summary>
	public string getName(int pLine, bool pIncMangled)
	{
		ConstructorInfo lCtor = getConstructorInfo(pLine);
		MethodInfo lMethod = getMethodInfo(pLine);
		String lName = "";
		ParameterInfo[] lParams=null;
		if (pLine < mConstructorCount)
		{
			lName = "";
			lParams = lCtor.GetParameters();
			if (pIncMangled == true)
				lName = "createobject";
		}
		else if (lMethod != null)
		{
			lName = lMethod.Name;
			lParams = lMethod.GetParameters();
			lName = mMethodNames[pLine - mConstructorCount];
		}
		else
		{
			if (mObject.manager().isDebug() == true)
				mObject.manager().msg(0, "NETfuncs.getName {0}: Bad line", new object[] { pLine });
		}
		if (pIncMangled == true)
		{
			lName = "$" + lName.ToLower();
			if (lParams.Length != 0)
			{
				lName += "{";
				foreach (ParameterInfo lPInfo in lParams)
				{
					lName += mObject.manager().getMangledType(lPInfo.ParameterType) + "_";
				}
				// Drops the trailing "_" left by the loop before closing the brace.
				lName = lName.Substring(0,lName.Length - 1) + "}";
			}
		}
		return lName;
	}

	/// <summary>
	/// Produces "createobject(...)" or "ReturnFullName Name(...)", with parameters written as "Type
	/// name" and separated by commas. For example: "System.Void Foo(System.Int32 x,System.String
	/// s)". Returns null for an unknown line.
	/// </summary>
	public string getText(int pLine)
	{
		ConstructorInfo lCtor = getConstructorInfo(pLine);
		MethodInfo lMethod = getMethodInfo(pLine);
		string lName = null;
		ParameterInfo[] lParams;
		if (pLine < mConstructorCount)
		{
			lName = "createobject";
			lParams = lCtor.GetParameters();
		}
		else if (lMethod != null)
		{
			lName = lMethod.ReturnType.FullName + " " + lMethod.Name;
			lParams = lMethod.GetParameters();
		}
		else
			return null;
		lName = lName + "(";
		foreach (ParameterInfo lPInfo in lParams)
		{
			string lThisParm = lPInfo.ParameterType + " ";
			lThisParm += lPInfo.Name + ",";
			lName = lName + lThisParm;
		}
		if (lParams.Length != 0)
			lName = lName.Substring(0, lName.Length - 1);
		lName = lName + ")";
		return lName;
	}

	public string getInfo(int pLine)
	{
		string lResult = "";
		ParameterInfo[] lParams;
		ConstructorInfo lCtor = getConstructorInfo(pLine);
		MethodInfo lMethod = getMethodInfo(pLine);
		// The same manager value is used for every prefix in this record.
		int lCount = mObject.manager().getInfoByte();
		if (pLine < mConstructorCount)
		{
			lResult = lResult + mObject.manager().getInfoString(lCount) + "!createobject!";
			lParams = lCtor.GetParameters();
		}
		else if (lMethod != null)
		{
			// The record is separated by "!": prefix and return type, then the name, then the
			// mangled parameter list, then a prefix, type and name for each parameter. Unlike
			// getName, the trailing "_" of the list is kept.
			lResult = lResult + mObject.manager().getInfoString(lCount) + mObject.manager().getType(lMethod.ReturnType) + "!" + mMethodNames[pLine - mConstructorCount] + "!";
			lParams = lMethod.GetParameters();
		}
		else
		{
			return null;
		}
		foreach (ParameterInfo lPInfo in lParams)
		{
			lResult = lResult + mObject.manager().getMangledType(lPInfo.ParameterType) + "_";
		}
		lResult = lResult + "!";
		foreach (ParameterInfo lPInfo in lParams)
		{
			lResult = lResult + mObject.manager().getInfoString(lCount) + mObject.manager().getType(lPInfo.ParameterType) + "!" + lPInfo.Name + "!";
		}
		return lResult;
	}

	/// <summary>
	/// Scores each candidate: only constructors when pFunc is empty, otherwise only methods whose
	/// name equals pFunc ignoring case. The returned value is a line number, or -1 when no
	/// candidate is found.
	/// </summary>
	public int findMatching(ref object[] pArgs, string pFunc, bool pConvertArgs, int pOverrideMatching)
	{
		int lLine = -1;
		ConstructorInfo[] lCtors = mObject.getType().GetConstructors();
		MethodInfo[] lMethods=null;
		int lMethodCount;
		int lCtorCount=0;
		if (pFunc.Length == 0)
			lMethodCount = lCtors.Length;
		else
		{
			lMethods = mObject.getType().GetMethods();
			lMethodCount = lMethods.Length;
			lCtorCount = lCtors.Length;
		}
		int lArgCount = 0;
		if (pArgs != null)
			lArgCount = pArgs.Length;
		/* get matches (-1=wrong name, 0=wrong argument count, higher=better) */
		int[] lMatches = new int[lMethodCount];
		ParameterInfo[] lParams=null;
		for (int i=0; i < lMethodCount; i++) {
			lMatches[i] = 0;
			if (pFunc.Length == 0) {
				lParams = lCtors[i].GetParameters();
			} else {
				if (String.Compare(lMethods[i].Name,pFunc,true) == 0) {
					lParams = lMethods[i].GetParameters();
				} else {
					lMatches[i] = -1;		/* no match */
				}
			}
			if (lMatches[i] != -1) {
				int lMinParams = 0;
				for (int j=0; j < lParams.Length; j++) {
					if (lParams[j].IsOptional==false)
						lMinParams++;
				}
				// Allowed argument counts run from the number of non-optional parameters up to the
				// total. A method with (a, b = 1) therefore accepts 1 or 2 arguments.
				if ((lArgCount >= lMinParams) && (lArgCount <= lParams.Length)) {
					/* acceptable number of arguments - promising */
					lMatches[i] = 1;	/* no real matching yet */
					// lCtorCount is 0 for constructors and the constructor count for methods, so
					// this sum is the candidate's line number in the shared scheme.
					if (pOverrideMatching == (lCtorCount+i)) {
					/* caller is forcing this function */
						lMatches[i] = 10000000;
					}
					for (int j=0; j < lArgCount; j++)
					{
						// Each argument is passed by ref to the manager's matchArg, and its score
						// is added to the base of 1.
						lMatches[i] = lMatches[i] +
							mObject.manager().matchArg(
								ref pArgs[j],
								lParams[j].ParameterType,
								pArgs[j] == null ? null : pArgs[j].GetType(),
								(i + lCtorCount));
					}
				}
			}
		}
		/* find best match */
		int lMatch = -1, lBest = 0;
		// lBest starts at 0 and the test is >=, so a wrong-count candidate scoring 0 can still be
		// picked when none scores higher, and among equal scores the later one wins.
		for (int i=0; i < lMethodCount; i++) {
			if (lMatches[i] >= lBest) {
				lMatch = i;
				lBest = lMatches[i];
			}
		}
		if (lMatch >= 0) {
			lLine = lMatch;
			if (pFunc.Length > 0)
				lLine += lCtors.Length;
			if (pFunc.Length == 0) {
				if (mObject.manager().isDebug() == true)
					mObject.manager().msg(0, "Method {1}/{2}:findMatching '{0}'", new object[] { lCtors[lMatch].ToString(), lLine, pFunc });
				lParams = lCtors[lMatch].GetParameters();
			} else {
				if (mObject.manager().isDebug() == true)
					mObject.manager().msg(0, "Method {1}/{2}:findMatching '{0}'", new object[] { lMethods[lMatch].ToString(), lLine, pFunc });
				lParams = lMethods[lMatch].GetParameters();
			}
			/* convert matched arguments as necessary */
			if (pConvertArgs == true) {
				// Arguments beyond the parameter count are left unconverted, and when fewer
				// arguments were given only those are converted.
				if (lArgCount > lParams.Length)
					lArgCount = lParams.Length;		/* ignore extras */
				for (int i=0; i < lArgCount; i++) {
					pArgs[i] = mObject.manager().convArg(ref pArgs[i], lParams[i].ParameterType);
				}
			}
		}
		return lLine;
	}
}
