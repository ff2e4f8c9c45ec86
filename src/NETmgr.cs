/*
 * Keeps a linked list of NETasm wrappers and routes each ID-based request from the Evviren side
 * (create an object, get or set a property, invoke or match a method, describe members) to the
 * NETobj found for that ID. Wrappers come from a comma-separated list of files or from the
 * assemblies already in the current AppDomain. An ID packs an assembly number, handed out by
 * getNextID, above bit 17 with an object slot in the low 17 bits. The class also maps .NET types
 * to integer codes and short mangled tags, scores and converts host arguments to parameter types,
 * and turns char and char[] results back into strings. Debug output goes to a log file that msg
 * creates on first use and term closes.
 */
using System;
using System.Reflection;
using System.IO;

public class NETmgr
{
	// Evviren Types as a NET Type returned by the type call.
	 public const int sType_VOID = 0;
	 public const int sType_Boolean = 1;
	 public const int sType_Byte = 2;
	 public const int sType_SByte = 3;
	 public const int sType_Decimal = 4;
	 public const int sType_Double = 5;
	 public const int sType_Single = 6;
	 public const int sType_Int32 = 7;
	 public const int sType_UInt32 = 8;
	 public const int sType_Int64 = 9;
	 public const int sType_UInt64 = 10;
	 public const int sType_Int16 = 11;
	 public const int sType_UInt16 = 12;
	 public const int sType_Char = 13;
	 /// <summary>
	 /// Object takes 63, the same value as sType_NoModifiers, so masking a code with 63 strips the
	 /// modifier flags but leaves the object code intact.
	 /// </summary>
	 public const int sType_Object = 63;
	
	 /// <summary>
	 /// Mask for the six low bits that hold the base code; the three values below are added on top
	 /// as flags, e.g. an int array is 7 + 128 = 135.
	 /// </summary>
	 public static int sType_NoModifiers = 63;
	 public static int sType_IsPointer = 64;
	 public static int sType_IsArray = 128;
	 public static int sType_IsByReference = 256;
	
	/// <summary>
	/// Permission bits as built by getPropInfoByte; a property that can be read and written gives
	/// 3.
	/// </summary>
	public static int sPropType_CanRead = 1;
	public static int sPropType_CanWrite = 2;

	// Debug - Set from the constructor flags.
	Boolean mDebug;
	/// <summary>
	/// Head of the list of NETasm wrappers; the result of LinkList.add is always stored back here.
	/// </summary>
	LinkList mFirstLib;
	TextWriter mDebugLog;
	/// <summary>
	/// Next assembly number; it starts at 1, so no assembly ID is ever 0.
	/// </summary>
	int mNextID;

	// Are we debugging?
	public bool isDebug()
	{
		return mDebug;
	}	
	/// <summary>
	/// Set once msg has created the log writer; term and flushLog touch mDebugLog only while it is
	/// true.
	/// </summary>
	bool mFileOpen = false;
	
	bool mDebugAutoFlush = false;

	/// <summary>
	/// Bit 1 of pFlags turns debug logging on and bit 2 flushes after every message, so 3 enables
	/// both; neither flag is cleared later.
	/// </summary>
	public NETmgr( int pFlags )
	{
		mFirstLib = null;
		mFileOpen = false;
		if( (pFlags & 1) != 0) mDebug = true;
		if( (pFlags & 2) != 0) mDebugAutoFlush = true;
		mNextID = 1;
	}
	
	/// <summary>
	/// Closes the log only if msg ever opened it; because mFileOpen is reset, a later message would
	/// create the file again and overwrite it.
	/// </summary>
	public void term()
	{
		if( mFileOpen) 
		{
			logBreak( "TERM", 0 );
			mDebugLog.Close();
			mFileOpen = false;
		}
	}

	/// <summary>
	/// Assembly IDs sit at bit 17 and up, leaving the low 17 bits for object slots: the first call
	/// returns 131072 (1&lt;&lt;17) and the second 262144.
	/// </summary>
	public int getNextID()
	{
		int rval;
		rval = mNextID<<17;
		mNextID++;
		return rval;
	}
	
	/// <summary>
	/// Adds an object slot to an assembly ID from getNextID, e.g. 262144 + 5 = 262149, which
	/// find(int) splits back into assembly 262144 and slot 5.
	/// </summary>
	public int getID(int pASMID, int pID)
	{
		return pASMID + pID;
	}
	
	/// <summary>
	/// Returns how many entries in the comma-separated path list got through without an exception,
	/// counting ones already loaded or whose load() returned false. Each failure's message is
	/// appended to pError after a full stop and two spaces, and the loop moves on to the next
	/// entry.
	/// </summary>
	public int addAssemblies( String pFile, ref String pError )
	{
		pError = null;
		int noAdded = 0;
		String name = "";
		while( pFile != null && pFile != "" )
		{
			try
			{
				int pos;
				// A comma at index 0 is not taken as a separator, so the whole remainder is used
				// as one name.
				pos = pFile.IndexOf( "," );
				if( pos > 0 )
				{
					name = pFile.Substring( 0, pos );
					pFile = pFile.Substring( pos + 1 );
				}
				else
				{
					name = pFile;
					pFile = "";
				}
				
				// The path has already been cut off the list, so an exception here still lets the
				// loop advance.
				Assembly theLib = Assembly.LoadFrom( name );
				String libName = theLib.GetName().Name;
		
				// Duplicates are judged by the assembly's simple name, not its path, so one
				// library reached by two paths is wrapped once.
				LinkList lib = mFirstLib;
				bool alreadyLoaded = false;
				while( lib != null )
				{
					NETasm asm = (NETasm)(lib.getObject() );
					if( asm.getInternalName() == libName ) alreadyLoaded = true;
					lib = lib.getNext();
				}
		
				if( !alreadyLoaded )
				{
					Version vers = theLib.GetName().Version;
					// Load type 1 marks a file-loaded assembly; getEnum reloads these with
					// LoadFrom using the stored path.
					NETasm theAsm = new NETasm( this, name, vers, 1, libName );
					if( theAsm.load() )
					{
						mFirstLib = LinkList.add( mFirstLib, theAsm );
						if( mDebug ) msg( 0, "addAssemblies: Loaded {0}", name );
					}
				}
				noAdded++;
			}
                        catch ( Exception ex )
                        {
                        	if( pError == null ) pError = ex.Message;
                        	else pError = pError + ".  " + ex.Message;
                        }
		}
		return noAdded;
	}
	
	public String GetBaseFolder()
	{
		// Uses the folder of the core library; the path is split at the last directory separator.
		String locn = typeof(object).Assembly.Location;
		// The result has no trailing separator.
		int lastSeparator = locn.LastIndexOf(Path.DirectorySeparatorChar);
		locn = locn.Substring(0,lastSeparator);
		return locn;
	}
	
	// Load the assemblies that the application is using.
	public void loadAssemblies()
	{
		// Called first so that, in debug mode, msg has already opened mDebugLog before the catch
		// block below writes to it directly.
		logBreak( "loadAssemblies", 0 );
		AppDomain myCurrentDomain = AppDomain.CurrentDomain;
    		Assembly[] LoadedAssemblies = myCurrentDomain.GetAssemblies();
    		foreach (Assembly asm in LoadedAssemblies) 
		{
			String libname = asm.GetName().Name;
			
			// Skip ourselves
			if( libname != "DRANOVIA" )
			{
				Version libvers = asm.GetName().Version;
				NETasm theAsm = null;
				try
				{
					// Load type 0 stores the simple name, so getEnum reloads these with
					// Assembly.Load rather than by path.
					theAsm = new NETasm( this, libname, libvers, 0, libname );
					if( theAsm.load() )
					{
						mFirstLib = LinkList.add( mFirstLib, theAsm );
					}
					else
						theAsm = null;
				}
				catch( Exception e )
				{
					// A library that throws is only logged and left out of the list; the walk goes
					// on to the next one.
					if( mDebug ) mDebugLog.WriteLine( libname + " threw \"" + e.ToString() + "\" when attempting load." );
				}
			}
		}
	}
	
	/// <summary>
	/// Resolves text of the form Namespace.Type.Member to the value of a public static field,
	/// trying each listed assembly in turn until one yields it. pRval stays null when there is no
	/// dot past index 0 or no assembly succeeds.
	/// </summary>
	public void getEnum( string pEnum, ref object pRval )
	{
		int lastDot = pEnum.LastIndexOf('.');
		String className = pEnum, enumName = "";
		pRval = null;
		
		if( lastDot > 0 )
		{
			className = pEnum.Substring( 0, lastDot );
			enumName  = pEnum.Substring( lastDot + 1 );

			LinkList lib = mFirstLib;
			while( lib != null )
			{
				NETasm theLib = (NETasm)(lib.getObject()) ;
			
				try
				{
					Assembly theAsm;
				
					// Each attempt reloads the assembly from its stored path or name rather than
					// keeping a reference to it.
					if( theLib.getLoadType()  == 1 )
						theAsm = Assembly.LoadFrom( theLib.getName() );
					else
						theAsm = Assembly.Load( theLib.getName() );
						
					// A missing type (GetType with throwOnError true) or a missing field (GetValue
					// on a null FieldInfo) both land in the catch, which moves on to the next
					// assembly.
					Type classType = theAsm.GetType( className, true );
					FieldInfo fieldInfo = classType.GetField( enumName, BindingFlags.Public | BindingFlags.Static );
					pRval = fieldInfo.GetValue(null);
		
					if( mDebug ) msg( 0, "getEnum on {0} returned {1}/{3} (Type={2}) ", pEnum, pRval.ToString(), pRval.GetType(), (int) pRval );			   
					return;
				}
				catch( System.Exception )
				{
					// Just continue
				}
				lib = lib.getNext();
			}
		}
		if( mDebug ) msg( 0, "getEnum on class {0}, name {1} failed", className, enumName ) ;			   
	}

	/// <summary>
	/// Writes a separator line naming the entry point and, when pID resolves, the wrapped type,
	/// then flushes so the log on disk is current at each entry point.
	/// </summary>
	public void logBreak( String pFunction, int pID )
	{
		if( mDebug )
		{
			NETobj obj = null;
			if( pID != 0 ) obj = find( pID );
			String others = "";
			if( obj != null ) others = "(" + obj.getType().ToString() + ") ";
			msg( 0, "=================== {0} {1}===================", pFunction, others );
			mDebugLog.Flush();
		}
	}
	
	// This is sent from objectStatus so writing to the log is always flushed to file.
	public void flushLog()
	{
		if( mFileOpen ) mDebugLog.Flush();
	}
	
	/// <summary>
	/// Iterates over every wrapped type across all assemblies: pass 0 to start, then pass back the
	/// value left in pNextID each time. Returns NET. plus the assembly's Evviren name, a dot and
	/// the type name, or null with pNextID set to 0 when no types remain.
	/// </summary>
	public String getObjects( ref int pNextID )
	{
		int found = 0;
		NETobj obj = null;
		NETasm asmFound = null;
		
		// Starts at the first assembly (ID 131072) with slot 0, so the first slot asked for is 1.
		if( pNextID == 0 )
		{
			pNextID = 1<<17;
		}
	
		LinkList lib = mFirstLib;
		while( lib != null )
		{
			asmFound = (NETasm)(lib.getObject()) ;
			// The mask keeps every bit from 17 up, i.e. the assembly part; the low 17 bits are the
			// slot returned last time.
			int assemblyID = pNextID & ((1<<22)-1)<<17;
			if( asmFound.getID() == assemblyID )
			{
				// Found our assembly, now check the rest.
				int x = pNextID & (1<<17)-1;
				// Asks for the slot after the last one, e.g. pNextID 131075 asks assembly 131072
				// for slot 4.
				x++;
				obj = asmFound.getObjFromID( x);
				if( obj == null )
				{
					// The last one was found, so move onto the next assembly.
					pNextID = assemblyID >> 17;
					pNextID = pNextID + 1;
					pNextID = pNextID << 17;
					lib = mFirstLib;
				}
				else
					lib = null;
			}
			else
			{
				lib = lib.getNext();
				// An ID taken by an assembly that then failed to load has no entry; the walk moves
				// past it while IDs after it were given out.
				if( lib == null && (assemblyID >> 17) < mNextID - 1 )
				{
					// E.g. with mNextID at 4, a missing assembly 262144 is stepped over to 393216.
					pNextID = assemblyID + (1<<17);
					lib = mFirstLib;
				}
			}
		}
	
		String rval;
		rval = "";
		if( obj != null )
		{
			rval = "NET." + asmFound.getEvvirenName() + "." + obj.getType().ToString();
			found = obj.getID();
		}
		else
			rval = null;
	
		// The found object's own ID holds both its assembly and its slot, so passing it back
		// resumes from there; 0 when nothing was found.
		pNextID = found;
		return rval;
	}
	
	/// <summary>
	/// Returns the first NETobj that an assembly's find yields for pAssembly, searching assemblies
	/// in list order.
	/// </summary>
	public NETobj find( String pAssembly )
	{
		LinkList lib = mFirstLib;
		while( lib != null )
		{
			NETasm theLib = (NETasm)(lib.getObject()) ;
			NETobj theObj = theLib.find( pAssembly );
			if( theObj != null ) return theObj;
			
			lib = lib.getNext();
		}
		return null;
	}

	/// <summary>
	/// Splits pID into its assembly part (bits 17 and up) and its slot (low 17 bits), then asks the
	/// owning assembly for that slot; null when no assembly has that ID.
	/// </summary>
	public NETobj find( int pID )
	{
		NETasm asm = null;
		
		LinkList lib = mFirstLib;
		while( lib != null )
		{
			asm = (NETasm)(lib.getObject()) ;
			int assemblyID = pID & ((1<<22)-1)<<17;

			if( asm.getID() == assemblyID )
			{
				int x = pID & (1<<17)-1;
				return asm.getObjFromID( x );
			}
			
			lib = lib.getNext();
		}
	
		return null;
	}
	
	/// <summary>
	/// Both info lookups return null for an unknown ID and otherwise pass pLine to the object's
	/// property or function table.
	/// </summary>
	public String getPropertyInfo( int pID, int pLine )
	{
		String rval = null;
		NETobj obj = find( pID );
		if( obj != null )
		{
			rval = obj.getPropertyInfo( pLine );
		}
		else
		{
			if( mDebug ) msg( 0, "Failed to find object '{0}'", pID );
		} 
		return rval;
	}

	public String getFunctionInfo( int pID, int pLine )
	{
		String rval = null;
		NETobj obj = find( pID );
		if( obj != null )
		{
			rval = obj.getFunctionInfo( pLine );
		}
		else
		{
			if( mDebug ) msg( 0, "Failed to find object '{0}'", pID );
		} 
		return rval;
	}
	
	/// <summary>
	/// pError is Cannot find object when pID is unknown; otherwise pError and rval come from
	/// NETobj.createObject.
	/// </summary>
	public void createObject( int pID, object[] pArgs, ref String pError, ref object rval)
	{
		logBreak( "createObject", pID );
		pError = null;
		rval = null;
		
		NETobj	obj = find( pID );
		if( obj != null )
		{
			rval = obj.createObject( ref pArgs, ref pError );
			if( mDebug ) 
			{
				if( rval != null ) msg( 0, "Object created - Data = '{0}'", rval.ToString() );
				else msg( 0, "Failed to create object '{0}' - Error:{1}", pID, pError );
			}
		}
		else 
			pError = "Cannot find object";
	}
	
	/// <summary>
	/// An unknown ID gives 0, the same as a property with neither permission.
	/// </summary>
	public int GetPropertyFlags( int pID, int pPropId )
	{
		NETobj obj;
		obj = find( pID );
		if( obj != null ) return obj.getPropertyFlags( pPropId );
		
		return 0;
	}
	

	/// <summary>
	/// Returns -2 when pID is unknown, otherwise NETobj.setProperty's result: 0 on success, -1 when
	/// the setter threw, or the property's flags when it is not writable. pError is set in each
	/// failure case.
	/// </summary>
	public int SetProperty( ref object pInstance, int pID, int pPropId, object[] pArgs, ref String pError )
	{
		logBreak( "SetProperty", pID );

		pError = null;
		int rflags = -2;

		NETobj	obj = find( pID );
		if( obj != null ) 
			rflags = obj.setProperty( ref pInstance, pPropId, pArgs, ref pError );
		else
			pError = "Cannot find object";
		
		if( mDebug ) msg( 0, "SetProperty ({1}) - Error = '{0}'", pError, obj != null ? obj.getPropertyName( pPropId ) : "" );
		
		return rflags;
	}
	
	public void GetProperty( ref object pInstance, int pID, int pPropId, object[] pArgs, ref String pError, ref object pRval  )
	{
		logBreak( "GetProperty", pID );

		pError = null;
		pRval = null;

		NETobj	obj = find( pID );
		if( obj != null )
		{
			pRval = obj.getProperty( ref pInstance, pPropId, pArgs, ref pError );
			if( mDebug ) 
			{
				if( pRval != null ) msg( 0, "GetProperty ({1}) - Data = '{0}' ({2})", pRval.ToString(), obj.getPropertyName( pPropId ), pRval.GetType() );
				else msg( 0, "Failed to getproperty '{0}' ({1}) - Error:{2}", obj.getPropertyName( pPropId ), pPropId, pError );
			}
			// Runs after logging, so the log shows the raw .NET value while a char or char[]
			// result reaches the Evviren side as a string.
			convArgForEvviren( ref pRval );
		}
		else 
			pError = "Cannot find object";
	}

	public String GetMethodText( int pID, int pMethodId )
	{
		NETobj obj = find( pID );
		if( obj != null )
		{
			return obj.getFunctionText( pMethodId );
		}
		else
			if(mDebug) msg( 0,"GetMethodText:Failed to find object" );
		
		return null;	
	}
	
	/// <summary>
	/// Returns the matched function's line index, or -1 for an unknown ID; the mangled name comes
	/// back in pMethodName.
	/// </summary>
	public int FindMatching( int pID, int pMethodId, object[] pArgs, ref String pMethodName )
	{
		logBreak( "FindMatching", pID );

		NETobj obj = find( pID );
		if( obj != null )
		{
			return obj.findMatching( pMethodId, pArgs, ref pMethodName );
		}
		else
			if(mDebug) msg( 0,"FindMatching:Failed to find object" );
		
		return -1;
	}
	
	/// <summary>
	/// pArgs is passed by ref because reflection writes ref and out results back into the array;
	/// pOutMap marks which positions are out parameters.
	/// </summary>
	public void InvokeMethod( ref object pInstance, int pID, int pMethodId, int pFlags, ref object[] pArgs, ref String pError, ref object pRval, out short[] pOutMap )
	{
		pOutMap = null;
		logBreak( "InvokeMethod", pID );

		pError = null;
		pRval = null;
		
		NETobj obj = find( pID );
		if( obj != null )
		{
			pRval = obj.callMethod( ref pInstance, pMethodId, pFlags, pArgs, ref pError, out pOutMap );
			if( mDebug ) 
			{
				if( pError == null )
				{
					String retType = "void", retObj = "None";
					if( pRval != null ) {retType = pRval.GetType().ToString(); retObj = pRval.ToString(); }
					msg( 0, "InvokeMethod ({1}) - Data = '{0}' ({2})", retObj, obj.getFunctionName( pMethodId, false ), retType );
				}
				else msg( 0, "Failed to invokemethod '{0}' ({1}) - Error:{2}", obj.getFunctionName( pMethodId, false ), pMethodId, pError );
			}
			
			// Convert any and all return values for evviren.
			convArgForEvviren( ref pRval ); // Convert a function return.
			// Arguments are converted too, since ref and out values come back through the same
			// array.
			if( pArgs != null )			// convert any arguments
			{
				for( int x = 0; x < pArgs.Length; x++ )
				{
					convArgForEvviren( ref pArgs[x] );
				}
			}

		}
		else 
			pError = "Cannot find object";
	}

	/// <summary>
	/// Decimal is not counted as real, so in matchArg it only scores as numeric.
	/// </summary>
	public bool IsReal( int pType )
	{
		if( pType == NETmgr.sType_Double || pType == NETmgr.sType_Single ) return true;
		return false;
	}

	/// <summary>
	/// Covers codes 1 to 12, so Boolean counts as numeric while Char (13), which strings also map
	/// to, does not.
	/// </summary>
	public bool IsNumeric( int pType )
	{
		if( pType >= NETmgr.sType_Boolean && pType <= NETmgr.sType_UInt16 ) return true;
		return false;
	}

	/// <summary>
	/// Looks through one level only: int[] and int&amp; give int, but int[]&amp; gives int[].
	/// </summary>
	public Type getRawType( Type pType )
	{
		Type rt = pType.GetElementType();
		return (null != rt) ? rt : pType;
	}

	/// <summary>
	/// Builds a base code from the element type and adds the modifier flags; null gives 0, strings
	/// share Char's 13 and enums take Int32's 7. E.g. char[] is 13 + 128 = 141, ref int is 7 + 256
	/// = 263, and ref int[] is 63 + 256 = 319 because only one level is looked through.
	/// </summary>
	public int getTypeInt( Type pType )
	{
		if( pType == null ) return NETmgr.sType_VOID;
		int rval;
		Type rawType = getRawType( pType );
		if( rawType == typeof( System.Boolean ) ) rval = NETmgr.sType_Boolean; 
		else if( rawType == typeof( System.Byte ) ) rval = NETmgr.sType_Byte; 
		else if( rawType == typeof( System.SByte ) ) rval = NETmgr.sType_SByte; 
		else if( rawType == typeof( Decimal ) ) rval = NETmgr.sType_Decimal; 
		else if( rawType == typeof( System.Double ) ) rval = NETmgr.sType_Double; 
		else if( rawType == typeof( System.Single ) ) rval = NETmgr.sType_Single; 
		else if( rawType == typeof( System.Int32 ) ) rval = NETmgr.sType_Int32; 
		else if( rawType == typeof( System.UInt32 ) ) rval = NETmgr.sType_UInt32; 
		else if( rawType == typeof( System.Int64 ) ) rval = NETmgr.sType_Int64; 
		else if( rawType == typeof( System.UInt64 ) ) rval = NETmgr.sType_UInt64; 
		else if( rawType == typeof( System.Int16 ) ) rval = NETmgr.sType_Int16; 
		else if( rawType == typeof( System.UInt16 ) ) rval = NETmgr.sType_UInt16;
		else if( rawType == typeof( System.Char ) ) rval = NETmgr.sType_Char; 
		else if( rawType == typeof( void ) ) rval = NETmgr.sType_VOID; 
		else if( rawType == typeof( System.String ) ) rval = NETmgr.sType_Char; 
		else if( rawType.IsEnum ) rval = NETmgr.sType_Int32; 
		else // Its an object.
		{
			rval = NETmgr.sType_Object; 
		}
	
		if( pType.IsArray ) rval = rval + NETmgr.sType_IsArray; 
		if( pType.IsPointer ) rval = rval + NETmgr.sType_IsPointer; 
		if( pType.IsByRef ) rval = rval + NETmgr.sType_IsByReference; 
	
		return rval;	
	}

	/// <summary>
	/// Only a plain object type, code exactly 63, is named by its full name; every other code,
	/// including an object array (191), comes back as digits.
	/// </summary>
	public String getType( Type pType )
	{
		int rt = getTypeInt( pType );
		if( rt == NETmgr.sType_Object ) return pType.FullName;
		return rt.ToString();
	}
	
	/// <summary>
	/// Builds a short tag per type: enums by their type name, primitives by letter and byte size
	/// (Int32 i4, Double f8), strings and chars both c, void and null v, other classes by their
	/// short name, with System.Object and object[] as o. Suffixes a, p and r follow for array,
	/// pointer and by-ref.
	/// </summary>
	public String getMangledType( Type pType )
	{
		String method = "";
		int tInt = getTypeInt( pType );
		
		if( pType != null && pType.IsEnum ) 
			method = pType.Name;
		else
			switch( tInt & NETmgr.sType_NoModifiers )
			{
				case sType_Boolean: 
					method = "b" ;
				break;
				
				case sType_Decimal: 
					method = "d" ;
				break;
				
				case sType_Double: 
					method = "f8" ;
				break;
				
				case sType_Single: 
					method = "f4" ;
				break;
				
				case sType_Byte: 
					method = "u1" ;
				break;
				
				case sType_SByte: 
					method = "i1" ;
				break;
				
				case sType_Int16: 
					method = "i2" ;
				break;
				
				case sType_UInt16: 
					method = "u2" ;
				break;

				case sType_UInt32: 
					method = "u4" ;
				break;
				
				case sType_Int32: 
					method = "i4" ;
				break;
				
				case sType_Int64: 
					method = "i8" ;
				break;
				
				case sType_UInt64: 
					method = "u8" ;
				break;

				case sType_VOID: 
					method = "v";
				break;
				
				case sType_Char: 
					method = "c";
				break;
				
				case sType_Object: 
						method = pType.Name;
						if( pType == typeof( System.Object ) || pType == typeof( System.Object[] ) ) method = "o";
				break;
			}					

		// Cuts the brackets that Type.Name carries for arrays before adding the suffix, so int[]
		// gives i4a and a class Foo[] gives Fooa.
		if( (tInt & NETmgr.sType_IsArray) == NETmgr.sType_IsArray )
		{
			int i = method.IndexOf('[');
			if( i >= 0 )
				method = method.Substring( 0, i );
			method += "a";
		}
		if( (tInt & NETmgr.sType_IsPointer) == NETmgr.sType_IsPointer )
		{
			int i = method.IndexOf('*');
			if( i >= 0 )
				method = method.Substring( 0, i );
			method += "p";
		}
		// E.g. a by-ref Foo, named Foo&, becomes Foor.
		if( (tInt & NETmgr.sType_IsByReference) == NETmgr.sType_IsByReference )
		{
			int i = method.IndexOf('&');
			if( i >= 0 )
				method = method.Substring( 0, i );
			method += "r";
		}
		return method;
	}
	
	/// <summary>
	/// Scores how well a value of type pArgType fits a parameter of type pType; higher is better and
	/// 0 means no fit. Exact match 200, same base type 100, two reals 75, two numerics 50 plus the
	/// parameter's code.
	/// </summary>
	public int matchArg( ref object pObj, Type pType, Type pArgType, int pLine )
	{
		int rval = 0;
	
		int paramType = getTypeInt( pType );
		// paramType is taken before the by-ref element is unwrapped, so a ref parameter keeps flag
		// 256 and scores 100 rather than 200 against a plain argument of the same type.
		if( pType.IsByRef ) pType = pType.GetElementType();
		int argType = getTypeInt( pArgType );
		
		// When char or string is on both sides, the score depends on whether the argument's text
		// is one character. One character against a plain char or string parameter gets 160, plus
		// 1 for char, so x picks a char overload (161) over a string one (160). Longer text gets
		// 160 only against a parameter with modifiers such as char[], and 100 otherwise.
		if( (paramType & sType_NoModifiers) == (argType & sType_NoModifiers ) && (paramType & sType_NoModifiers) == sType_Char )
		{
			// A string must match bonus
			rval = 100;	
			
			if( (paramType & sType_NoModifiers) == sType_Char )
			{
				bool paramIsChar = pType == typeof( System.Char );
				char[] dstr = pObj.ToString().ToCharArray();
	
				if( dstr.Length == 1 && paramType == sType_Char ) // char/char if c# char send it on!
					rval = rval + 60 + (paramIsChar ? 1 : 0 );	// can't send char to char[].
				else
				if( dstr.Length != 1 && !(paramType == sType_Char) ) // array of char/array of char??? no worries.
					rval = rval + 60 ; // Should be a winner.				
			}
		}
		else	
		if( paramType == argType ) rval = 200;
		else
		if( (paramType & sType_NoModifiers) == (argType & sType_NoModifiers )) rval = 100;
		else
		if( IsReal( paramType ) && IsReal( argType ) ) rval = 75;
		else
		if( IsNumeric( paramType ) && IsNumeric( argType ) ) rval = 50 + paramType;

		if( mDebug ) msg( 0, "Line {5}:matchArg '{0}' ({2}) to '{1}' ({3})  Score={4}", 
				pType.ToString(), pArgType, paramType, argType, rval, pLine ) ;

		return rval;
	}
	
	/// <summary>
	/// Returns the enum's public static field whose value, read as int, equals pObj, typed as the
	/// enum, e.g. 2 becomes the member whose value is 2; pObj comes back unchanged when none
	/// matches.
	/// </summary>
	public object convEnum( ref object pObj, Type pDestType )
	{
		FieldInfo[] fields = pDestType.GetFields( BindingFlags.Static | BindingFlags.Public );
		foreach( FieldInfo fi in fields )
		{
			int val;
			val = (int)fi.GetValue(null);
			if( val == (int)pObj ) return fi.GetValue(null);
		}
		
		return pObj;
	}
	
	/// <summary>
	/// This and the three array helpers below handle only the 14 element types listed, bool through
	/// string; any other gives 0, null or no change.
	/// </summary>
	public int getArraySize( ref object pArray )
	{
		Type type = getRawType( pArray.GetType() );
		if( type == typeof( bool ) )
		{
			bool [] ref1 = (bool[])pArray;
			return ref1.Length;
		}
		else
		if( type == typeof( byte ) )
		{
			byte [] ref1 = (byte[])pArray;
			return ref1.Length;
		}
		else
		if( type == typeof( sbyte ) )
		{
			sbyte [] ref1 = (sbyte[])pArray;
			return ref1.Length;
		}
		else
		if( type == typeof( decimal ) )
		{
			decimal [] ref1 = (decimal[])pArray;
			return ref1.Length;
		}
		else
		if( type == typeof( double ) )
		{
			double [] ref1 = (double[])pArray;
			return ref1.Length;
		}
		else
		if( type == typeof( float ) )
		{
			float [] ref1 = (float[])pArray;
			return ref1.Length;
		}
		else
		if( type == typeof( int ) )
		{
			int [] ref1 = (int[])pArray;
			return ref1.Length;
		}
		else
		if( type == typeof( uint ) )
		{
			uint [] ref1 = (uint[])pArray;
			return ref1.Length;
		}
		else
		if( type == typeof( long ) )
		{
			long [] ref1 = (long[])pArray;
			return ref1.Length;
		}
		else
		if( type == typeof( ulong ) )
		{
			ulong [] ref1 = (ulong[])pArray;
			return ref1.Length;
		}
		else
		if( type == typeof( short ) )
		{
			short [] ref1 = (short[])pArray;
			return ref1.Length;
		}
		else
		if( type == typeof( ushort ) )
		{
			ushort [] ref1 = (ushort[])pArray;
			return ref1.Length;
		}
		else
		if( type == typeof( char ) )
		{
			char [] ref1 = (char[])pArray;
			return ref1.Length;
		}
		else
		if( type == typeof( string ) )
		{
			string [] ref1 = (string[])pArray;
			return ref1.Length;
		}

		return 0;
	}
	
	public object declareNewArray( Type pDestType, int pSize )
	{
		Type type = getRawType( pDestType );
		if( type == typeof( bool ) )
		{
			return new bool[pSize] ;
		}
		else
		if( type == typeof( byte ) )
		{
			return new byte[pSize] ;
		}
		else
		if( type == typeof( sbyte ) )
		{
			return new sbyte[pSize] ;
		}
		else
		if( type == typeof( decimal ) )
		{
			return new decimal[pSize] ;
		}
		else
		if( type == typeof( double ) )
		{
			return new double[pSize] ;
		}
		else
		if( type == typeof( float ) )
		{
			return new float[pSize] ;
		}
		else
		if( type == typeof( int ) )
		{
			return new int[pSize] ;
		}
		else
		if( type == typeof( uint ) )
		{
			return new uint[pSize] ;
		}
		else
		if( type == typeof( long ) )
		{
			return new long[pSize] ;
		}
		else
		if( type == typeof( ulong ) )
		{
			return new ulong[pSize] ;
		}
		else
		if( type == typeof( short ) )
		{
			return new short[pSize] ;
		}
		else
		if( type == typeof( ushort ) )
		{
			return new ushort[pSize] ;
		}
		else
		if( type == typeof( char ) )
		{
			return new char[pSize] ;
		}
		else
		if( type == typeof( string ) )
		{
			return new string[pSize] ;
		}
			
		return null;
	}
	
	public object getArrayObject( ref object pArray, Int32 pSlot )
	{
		Type type = getRawType( pArray.GetType() );
		if( type == typeof( bool ) )
		{
			bool [] ref1 =  (bool[])pArray;
			return ref1[pSlot];
		}
		else
		if( type == typeof( byte ) )
		{
			byte [] ref1 =  (byte[])pArray;
			return ref1[pSlot];
		}
		else
		if( type == typeof( sbyte ) )
		{
			sbyte [] ref1 =  (sbyte[])pArray;
			return ref1[pSlot];
		}
		else
		if( type == typeof( decimal ) )
		{
			decimal [] ref1 =  (decimal[])pArray;
			return ref1[pSlot];
		}
		else
		if( type == typeof( double ) )
		{
			double [] ref1 =  (double[])pArray;
			return ref1[pSlot];
		}
		else
		if( type == typeof( float ) )
		{
			float [] ref1 =  (float[])pArray;
			return ref1[pSlot];
		}
		else
		if( type == typeof( int ) )
		{
			int [] ref1 =  (int[])pArray;
			return ref1[pSlot];
		}
		else
		if( type == typeof( uint ) )
		{
			uint [] ref1 =  (uint[])pArray;
			return ref1[pSlot];
		}
		else
		if( type == typeof( long ) )
		{
			long [] ref1 =  (long[])pArray;
			return ref1[pSlot];
		}
		else
		if( type == typeof( ulong ) )
		{
			ulong [] ref1 =  (ulong[])pArray;
			return ref1[pSlot];
		}
		else
		if( type == typeof( short ) )
		{
			short [] ref1 =  (short[])pArray;
			return ref1[pSlot];
		}
		else
		if( type == typeof( ushort ) )
		{
			ushort [] ref1 =  (ushort[])pArray;
			return ref1[pSlot];
		}
		else
		if( type == typeof( char ) )
		{
			char [] ref1 =  (char[])pArray;
			return ref1[pSlot];
		}
		else
		if( type == typeof( string ) )
		{
			string [] ref1 =  (string[])pArray;
			return ref1[pSlot];
		}
		
		return null;	
	}
	
	/// <summary>
	/// Each slot is set with an unboxing cast, which needs pObj to be exactly the element type.
	/// </summary>
	public void setArrayObject( ref object pArray, ref object pObj, Int32 pSlot )
	{
		Type type = getRawType( pArray.GetType() );
		if( type == typeof( bool ) )
		{
			bool [] ref1 =  (bool[])pArray;
			ref1[pSlot] = (bool)pObj;
			return;
		}
		else
		if( type == typeof( byte ) )
		{
			byte [] ref1 =  (byte[])pArray;
			ref1[pSlot] = (byte)pObj;
			return;
		}
		else
		if( type == typeof( sbyte ) )
		{
			sbyte [] ref1 =  (sbyte[])pArray;
			ref1[pSlot] = (sbyte)pObj;
			return;
		}
		else
		if( type == typeof( decimal ) )
		{
			decimal [] ref1 =  (decimal[])pArray;
			ref1[pSlot] = (decimal)pObj;
			return;
		}
		else
		if( type == typeof( double ) )
		{
			double [] ref1 =  (double[])pArray;
			ref1[pSlot] = (double)pObj;
			return;
		}
		else
		if( type == typeof( float ) )
		{
			float [] ref1 =  (float[])pArray;
			ref1[pSlot] = (float)pObj;
			return;
		}
		else
		if( type == typeof( int ) )
		{
			int [] ref1 =  (int[])pArray;
			ref1[pSlot] = (int)pObj;
			return;
		}
		else
		if( type == typeof( uint ) )
		{
			uint [] ref1 =  (uint[])pArray;
			ref1[pSlot] = (uint)pObj;
			return;
		}
		else
		if( type == typeof( long ) )
		{
			long [] ref1 =  (long[])pArray;
			ref1[pSlot] = (long)pObj;
			return;
		}
		else
		if( type == typeof( ulong ) )
		{
			ulong [] ref1 =  (ulong[])pArray;
			ref1[pSlot] = (ulong)pObj;
			return;
		}
		else
		if( type == typeof( short ) )
		{
			short [] ref1 =  (short[])pArray;
			ref1[pSlot] = (short)pObj;
			return;
		}
		else
		if( type == typeof( ushort ) )
		{
			ushort [] ref1 =  (ushort[])pArray;
			ref1[pSlot] = (ushort)pObj;
			return;
		}
		else
		if( type == typeof( char ) )
		{
			char [] ref1 =  (char[])pArray;
			ref1[pSlot] = (char)pObj;
			return;
		}
		else
		if( type == typeof( string ) )
		{
			string [] ref1 =  (string[])pArray;
			ref1[pSlot] = (string)pObj;
			return;
		}
	}
	
	/// <summary>
	/// Converts a host value to the parameter type pDestType, looking through by-ref. A null pObj
	/// is returned as it is.
	/// </summary>
	public object convArg( ref object pObj, Type pDestType )
	{
		int destType;	
		int sourceType;

		if( pObj == null ) return pObj;
		if( pDestType.IsByRef ) pDestType = pDestType.GetElementType();
		destType = getTypeInt( pDestType );
		sourceType = getTypeInt( pObj.GetType() );

		// Convert for Enums
		if( pDestType.IsEnum && IsNumeric( sourceType ) ) return convEnum( ref pObj, pDestType );
		
		// Convert to single character
		if( destType == sType_Char && (sourceType & sType_NoModifiers) == sType_Char )
		{
			// Only a real char parameter takes the first character, e.g. abc gives a and an empty
			// string gives the null char; a string parameter falls through to the code comparison.
			Type argType = getRawType( pDestType );
			if( argType == typeof( System.Char ) )
			{ 
				char[] dstr = pObj.ToString().ToCharArray();
				if( mDebug ) msg( 0,"convArg: converting to single char Length {0}", dstr.Length );
				if( dstr.Length == 0 ) { dstr = new char[1]; dstr[0] = '\0'; }
				pObj = dstr[0];
				return pObj;
			}
		}

		// Equal codes pass through unchanged, which includes any two object types since both code
		// as 63.
		if( destType == sourceType ) return pObj;

		// Convert to string (array of chars).
		if( destType == (sType_Char + sType_IsArray )) return pObj.ToString().ToCharArray();
		
		// An array source is copied element by element into a new array of the destination's
		// element type, e.g. int[] {1, 2} for a double[] parameter gives {1.0, 2.0}.
		if( (sourceType & sType_IsArray) != 0 )
		{
			int s = getArraySize( ref pObj );
	

			object newArray = declareNewArray( pDestType, s );
			Type argType = getRawType( pDestType );

			for( int x = 0; x < s; x++ )
			{
				object conv = getArrayObject( ref pObj, x );
				// Converted first so that the unboxing cast in setArrayObject gets the exact
				// element type.
				conv = Convert.ChangeType( conv, argType );
				setArrayObject( ref newArray, ref conv, x );
			}
			
			if( mDebug ) msg( 0, "convArg:Converting array of type. Length {0}, DestType {1}", s, destType );
			
			pObj = newArray;
			return pObj;
		}
		
		// Scalars go through Convert.ChangeType, which throws for values it cannot convert;
		// setProperty catches that as an error.
		pObj = Convert.ChangeType( pObj, pDestType );
		return pObj;
	}
	
	/// <summary>
	/// Turns a char into a one-character string and a char[] into a string so the Evviren side gets
	/// text; null and other values are left alone.
	/// </summary>
	public void convArgForEvviren( ref object pObj )
	{
		if( pObj != null )
		{
			Type oType = pObj.GetType();
			if( oType != null )
			{
				if( oType == typeof( System.Char ) )
				{ 
					System.Char tmp = (System.Char) pObj;
					pObj = tmp.ToString();
				}
				if( oType == typeof( System.Char[] ) )
				{
					System.Char[] tmp = (System.Char []) pObj;
					pObj = new System.String( tmp );
				}
			}
		}
	}

	/// <summary>
	/// Both overloads return 0 whatever is passed.
	/// </summary>
	public int getInfoByte()
	{
		return getInfoByte( false, false );
	}
	
	public int getInfoByte( bool pIsStatic, bool pIsOptional )
	{
		int val = 0;

		return val;
	}

	/// <summary>
	/// Read permission is bit 1 and write bit 2, so a get-only property gives 1.
	/// </summary>
	public int getPropInfoByte( PropertyInfo pi )
	{
		int val = 0;
		if( pi.CanRead ) val |= sPropType_CanRead;
		if( pi.CanWrite ) val |= sPropType_CanWrite;
		return val;
	}

	/// <summary>
	/// Encodes a small value as one character counted from the double quote (code 34): 0 gives the
	/// quote itself and 3 gives %.
	/// </summary>
	public String getInfoString( int val )
	{
		return ( (char) ((int)'"' + val)).ToString();
	}

	/// <summary>
	/// Only level 0 is written, and only in debug mode; pArgs fill the {0}, {1} placeholders. The
	/// log is created on first use beside the executing assembly by replacing its last three
	/// characters with log (X.dll becomes X.log), and it is overwritten rather than appended.
	/// </summary>
	public void msg( int pLevel, String pStr, params object[] pArgs )
	{
		if( mDebug && pLevel == 0 )
		{
			if( !mFileOpen )
			{
				String log = Assembly.GetExecutingAssembly().Location;
				log = log.Substring( 0, log.Length - 3 );
				log += "log";
			
				mDebugLog = new StreamWriter( log, false );
				mFileOpen = true;
			}
			mDebugLog.WriteLine( pStr, pArgs );
			if( mDebugAutoFlush ) mDebugLog.Flush();
		}
	}
}
