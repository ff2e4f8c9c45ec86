namespace DRANOVIA
{
	using System;
	using System.Runtime.InteropServices;

	/// <summary>
	/// The DispId values are the numbers used by late-bound callers, so changing one breaks any
	/// host that binds by number.
	/// </summary>
	[Guid("F33C89DC-A967-41d6-B20A-456CF1485BB9")]
	public interface EvvirenDotNet_Interface
	{
		[DispId(1)]  
		int		Init(int pFlags);
		[DispId(2)]  
		void	Term();
		[DispId(3)]  
		string	GetObjects(ref int pNextID);
		[DispId(4)]  
		string	GetDetails(int pIsMethod,int pID,int pLine);
		[DispId(5)]  
		void 	CreateObject(int pID,object[] pArgs, ref string pError, ref object pRval);                       
		[DispId(6)]  
		void 	CreateObjectNoArgs(int pID, ref string pError, ref object pRval);
		[DispId(7)]  
		void 	GetProperty(ref object pInstance, int pID,int pPropId,object[] pArgs, ref string pError, ref object pRval);
		[DispId(8)]  
		int 	GetPropertyFlags(int pID, int pPropId);
		[DispId(9)]  
		int 	SetProperty(ref object pInstance, int pID,int pPropId,object[] pArgs, ref string pError);
		[DispId(10)]  
		void	InvokeMethod(ref object pInstance, int pID, int pMethodId, int pFlags, ref object[] pArgs, ref string pError,ref object pRval, out short[] pIsParOut);                                
		[DispId(11)]  
		int 	GetObjectID(string pObj);
		[DispId(12)]  
		string GetObjectName(int pObj);
		[DispId(13)]  
		string GetTypeName(ref object pInstance);
		[DispId(14)]  
		void   GetEnumValue(string pEnumName, ref object pRval);
		[DispId(15)]  
		int	   AddAssemblies(string pFile, ref string pError);
		[DispId(16)]  
		string	GetBaseFolder();
		[DispId(17)]  
		int		FindMatching(int pID, int pMethodId, object[] pArgs, ref string pMangledMethodName);
		[DispId(18)]  
		void	FlushLog();
		[DispId(19)]  
		void	WriteLog(string pLn);
		[DispId(20)]  
		string	GetMethodText(int pID, int pMethodId);
	}

	/// <summary>
	/// Event source interface with no members, exposed so the class can be declared as a COM event
	/// source.
	/// </summary>
	[ ComVisible( true ) ]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface EvvirenDotNet_Events
	{
	}

    [Guid("7F125973-0046-41ca-9E8A-FD642674A07D")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(EvvirenDotNet_Events))]
    public class NEThdlr : EvvirenDotNet_Interface
	{
		 /// <summary>
		 /// Holds the .NET manager instance.
		 /// </summary>
		 private NETmgr			mNetManager;

		 /// <summary>
		 /// Must be called first to initialize Evviren .NET aka the lifetime of the EvvirenDotNET.dll.
		 /// </summary>
		 /// <param name="pFlags">
		 /// (int) Flags which are passed on to the .NET manager.
		 /// </param>
		 public int Init(int pFlags)
		 {
	        // Each Init call replaces the manager; every other member uses mNetManager and throws
	        // a NullReferenceException if Init has not run.
	        mNetManager = new NETmgr(pFlags);
			mNetManager.loadAssemblies();

			return 0;
		 }

		 /// <summary>
		 /// Is called to end Evviren .NET.
		 /// </summary>
		 public void	Term()
		 {
			mNetManager.term();			
		 }

		 /// <summary>
		 /// Call us to retrieve all importable classes out of the loaded assemblies as string, 
		 /// seperated by a tilde (~).
		 /// </summary>
		 /// <param name="pNextID">
		 /// The unique classid all feched objects starts with.
		 /// </param>
		 public string	GetObjects(ref int pNextID)
		 {
			// pNextID is passed by reference so the manager can hand back the id to use after the
			// classes it numbered.
			return mNetManager.getObjects(ref pNextID);
		 }

		 /// <summary>
		 /// Call us to retrieve the detailled function or property info for a specified class.
		 /// </summary>
		 /// <param name="pID">
		 /// The unique classid, gathered by calling GetObjects().
		 /// </param>
		 /// <param name="pIsMethod">
		 /// Non-zero for a function or 0 for a property.
		 /// </param>
		 public string GetDetails(int pIsMethod,int pID, int pLine)
		 {
			 // pLine selects one method or property of the class; the manager decides what an
			 // out-of-range line returns.
			 if(pIsMethod!=0)
				return mNetManager.getFunctionInfo(pID,pLine);
			 else
				return mNetManager.getPropertyInfo(pID,pLine);
		 }

		 /// <summary>
		 /// Call us to create an instance of a object.
		 /// </summary>
		 public void CreateObject(int pID,object[] pArgs, ref string pError, ref object pRval)
		 {
			mNetManager.createObject(pID,pArgs,ref pError,ref pRval);
		 }

		 /// <summary>
		 /// Call us to create an instance of a object without constructor arguments.
		 /// </summary>
		 public void CreateObjectNoArgs(int pID, ref string pError, ref object pRval)
		 {
			// Passes null for the argument array, which is how the manager is told to use the
			// parameterless constructor.
			mNetManager.createObject(pID,null,ref pError,ref pRval);
		 }

		 public void GetProperty(ref object pInstance, int pID,int pPropId,object[] pArgs,
			 ref string pError, ref object pRval)
		 {
			mNetManager.GetProperty(ref pInstance,pID,pPropId,pArgs,ref pError,ref pRval);
		 }

		 public void GetEnumValue(string pEnumName, ref object pRval)
		 {
			mNetManager.getEnum(pEnumName,ref pRval);
		 }

		 public int GetPropertyFlags(int pID, int pPropId)
		 {
			return mNetManager.GetPropertyFlags(pID,pPropId);
		 }

		 public int SetProperty(ref object pInstance, int pID,int pPropId,object[] pArgs,
			 ref string pError)
		 {
			 return mNetManager.SetProperty(ref pInstance,pID,pPropId,pArgs,ref pError);
		 }

		 public int FindMatching(int pID, int pMethodId, object[] pArgs, ref string pMangledMethodName)
		 {
			 return mNetManager.FindMatching(pID,pMethodId,pArgs,ref pMangledMethodName);
		 }

		 /// <summary>
		 /// pArgs is passed by reference so the manager can write back out and ref parameter
		 /// values, and pOutMap reports which of them were changed.
		 /// </summary>
		 public void InvokeMethod(ref object pInstance, int pID, int pMethodId, int pFlags, 
			 ref object[] pArgs, ref string pError,
			 ref object pRval, out short[] pOutMap)
		 {
			mNetManager.InvokeMethod(ref pInstance, pID, pMethodId, pFlags,
				ref pArgs, ref pError, ref pRval, out pOutMap);
		 }

		 public int GetObjectID(string pObj)
		 {
			NETobj obj = mNetManager.find(pObj);
			if (obj != null)
			{
				return obj.getID();
			}
			// Zero means the name was not found, so zero must never be handed out as a real class
			// id.
			return 0;
		 }

		 public string GetObjectName(int pObj)
		 {
			 NETobj obj = mNetManager.find(pObj);
			 if (obj != null) 
				 return obj.getType().ToString();
			 return null;
		 }

		 public string GetTypeName(ref object pInstance)
		 {
			 if (pInstance!=null) 
				 return pInstance.GetType().ToString();
			 return null;
		 }

		 public int	AddAssemblies(string pFile, ref string pError)
		 {
			 return mNetManager.addAssemblies(pFile, ref pError);
		 }

		 public string GetBaseFolder()
		 {
			 return mNetManager.GetBaseFolder();
		 }

		 public void FlushLog()
		 {
			 mNetManager.flushLog();
		 }

		 public void WriteLog(string pLn)
		 {
			 // Lines sent by the host are dropped unless the manager is in debug mode.
			 if (mNetManager.isDebug()) mNetManager.msg(0,"{0}",pLn);
		 }

		 public string GetMethodText(int pID, int pMethodId)
		 {
			 return mNetManager.GetMethodText(pID,pMethodId);
		 }
    }
}
