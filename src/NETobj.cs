/*
 * Wraps one .NET type from a NETasm under its ID and answers the manager's calls for it through a
 * function table (NETfuncs) and a property table (NETprops) built in the constructor. Member lines
 * are turned into names through these tables, then the call goes by name through Type.InvokeMember
 * or Activator.CreateInstance. Exceptions are caught and turned into pError text, using the inner
 * message for TargetInvocationException, so callers get a null or error result instead of an
 * exception.
 */
using System;
using System.Reflection;

public class NETobj
{
	private int mID;
	private Type		mType;
	private NETasm		mAssembly;
	private NETfuncs	mFunctions;
	private NETprops	mProperties;

	public NETobj( NETasm pAssembly, Type pType, int pID )
	{
		mID = pID;
		mType = pType;
		mAssembly = pAssembly;
		
		if( manager().isDebug() )
		{
			manager().msg( 0, "->Type '{0}' (Visible {1})", mType.ToString(), mAssembly.IsVisible( mType ) );
			
		}
		
		mFunctions = new NETfuncs( this );
		mProperties = new NETprops( this );
	}
	
	public Type getType()
	{
		return mType;
	}
	
	public NETmgr manager()
	{
		return mAssembly.manager();
	}

	public int getID()
	{
		return mID;
	}

	/// <summary>
	/// Matches with conversion off and no line hint; on a match pMethodName gets that line's name
	/// including its mangled part.
	/// </summary>
	public int findMatching( int pFuncId, object[] pArgs, ref String pMethodName ) 
	{
		String name = getFunctionName( pFuncId, false );
		pMethodName = null;
		
		int funcIndex = mFunctions.findMatching( ref pArgs, name, false, -1 );   
		if( funcIndex >= 0 )
		{
			pMethodName = getFunctionName( funcIndex, true ); 
		}
		else
			if( manager().isDebug() ) manager().msg(0, "findMatching:Failed to find a matching method for {0}/{1}", name, pFuncId );
		
		return funcIndex;
	}

	public object callMethod( ref object pInstance, int pFuncId, int pFlags, object[] pArgs, ref string pError, out short[] pOutMap )
	{
		pOutMap = null;
		pError = null;
		object rval = null;
		
		String name = getFunctionName( pFuncId, false );
		
		try
		{
			// Set this value to speed up finding the right method.
			int inputFuncId = -1;
			// Bit 1 of pFlags passes pFuncId to the matcher as a hint; otherwise it searches by
			// name alone.
			if( (pFlags & 1) == 1 ) inputFuncId = pFuncId;
			int matchIndex = mFunctions.findMatching( ref pArgs, name, true, inputFuncId );   
      		// The call goes by name, so the runtime binder picks the overload from pArgs as left
      		// by findMatching; matchIndex is used only for the out map.
      		rval = mType.InvokeMember( name, BindingFlags.InvokeMethod, null, pInstance, pArgs );
			
			// Built from the method on the matched line, so a static call with a null instance
			// gets its map too.
			pOutMap = generateRefMap( mFunctions.getMethodInfo( matchIndex ) );
		}
		catch( TargetInvocationException e )
		{
			pError = e.InnerException.Message;
		}
		catch( Exception e )
		{
			pError = e.Message;
		}

		return rval;	
	}
	
	/// <summary>
	/// Returns 0 on success, -1 when conversion or the setter threw, or the flags when the property
	/// is not writable.
	/// </summary>
	public int setProperty( ref object pInstance, int pPropId, object[] pArgs, ref String pError  )
	{
		int rval = 0;
		pError = null;

		String name = mProperties.getName( pPropId );
		int propFlags = mProperties.getFlags( pPropId );

		if( (propFlags & NETmgr.sPropType_CanWrite) != 0 )
		{
			try
			{
				PropertyInfo p = mProperties.getPropertyInfo( pPropId );
				// Only pArgs[0] is converted, to the property type; any other entries pass through
				// as given.
				if( pArgs != null )pArgs[0] = manager().convArg( ref pArgs[0], p.PropertyType );
				mType.InvokeMember( name, BindingFlags.SetProperty, null, pInstance, pArgs );
			}
			catch( TargetInvocationException e )
			{
				pError = e.InnerException.Message;
				rval = -1;
			}
			catch( Exception e )
			{
				pError = e.Message;
				rval = -1;
			}
		}
		else
		{
			pError = "Property doesn't have write permission";
			rval = propFlags;
		}
		return rval;
	}

	public int getPropertyFlags( int pPropId )
	{
		return mProperties.getFlags( pPropId );
	}

	public object getProperty( ref object pInstance, int pPropId, object[] pArgs, ref String pError  )
	{
		pError = null;
		object rval = null;

		String name = mProperties.getName( pPropId );
		int propFlags = mProperties.getFlags( pPropId );

		if((propFlags & NETmgr.sPropType_CanRead)!= 0 )
		{
			try
			{
				// pArgs is passed on unconverted, as the getter's index arguments.
				rval = mType.InvokeMember( name, BindingFlags.GetProperty, null, pInstance, pArgs );
			}
			catch( TargetInvocationException e )
			{
				pError = e.InnerException.Message;
			}
			catch( Exception e )
			{
				pError = e.Message;
			}
		}
		else
		{
			pError = "Property doesn't have read permission";
		}

		return rval;
	}


	public String getFunctionText( int pLine )
	{
		return mFunctions.getText(  pLine );
	}

	public String getFunctionInfo( int pLine )
	{
		return mFunctions.getInfo(  pLine );
	}


	public String getPropertyInfo( int pLine )
	{
		return mProperties.getInfo(  pLine );
	}
	
	public String getPropertyName( int pLine )
	{
	 	return mProperties.getName(  pLine );
	}

	public String getFunctionName( int pLine, bool pIncMangled )
	{
		return mFunctions.getName(  pLine, pIncMangled );
	}

	public object createObject( ref object[] pArgs, ref String pError )
	{
		pError = null;
		object rval = null;
		
		try
		{
			// The match result is discarded; the call is made for the conversion of pArgs it
			// performs before the constructor is chosen, and a value that won't convert is an error.
			mFunctions.findMatching( ref pArgs, "", true, -1 );
			if( pArgs == null )
				rval = Activator.CreateInstance( getType() );
			else
				rval = Activator.CreateInstance( getType(), pArgs );
		}
		catch( TargetInvocationException e )
		{
			pError = e.InnerException.Message;
		}
		catch( Exception e )
		{
			pError = e.Message;
		}

		return rval;	
	}

	private short[] generateRefMap( MethodInfo pMethod )
	{
		// A line that holds no method gives a null map.
		short[] rval = null;
		
		if( pMethod != null )
		{
			ParameterInfo[] args = pMethod.GetParameters();
			int len = args.Length;
			rval = new short[len];
			for( int x = 0; x < len; x++ )
			{
				// 1 marks an out parameter and 0 any other, so (int a, out string b) gives {0, 1}.
				rval[x] = args[x].IsOut ? (short)1 : (short)0;
			}
		}	
		return rval;
	}

}
