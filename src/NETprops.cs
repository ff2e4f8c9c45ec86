/*
 * Lists the public properties of the wrapped object's type by position. For each position it
 * stores the property's metadata token and module. A lookup turns a position back into its
 * PropertyInfo, which gives the info text, flags and name for that line. Each lookup reads the
 * type's properties again and matches both token and module. A line at or past the property count
 * gives null, 0 or an empty string.
 */
using System;
using System.Reflection;

public class NETprops
{
	private NETobj		mObject;		
	private int			mPropCount = 0;
	private int[]		mMetaDataID = null;
	private Module[]	mModules = null;
	private String[]	mPropNames = null;

	public NETprops(NETobj pObject)
	{
		mObject = pObject;

		PropertyInfo[] proparray = mObject.getType().GetProperties();
		mPropCount = proparray.Length;
		mMetaDataID = new int[mPropCount+1];
		mModules = new Module[mPropCount+1];
		mPropNames = new String[mPropCount+1];
		int i = 0;
		foreach (PropertyInfo prop in proparray)
		{
			// Stores the metadata token and its module rather than the PropertyInfo, and the
			// property is found again by both on each lookup, as an inherited property may come
			// from another module whose tokens coincide.
			mModules[i] = prop.Module;
			mMetaDataID[i++] = prop.MetadataToken;
		}
		//-----
		if (mObject.manager().isDebug())
		{
			foreach (PropertyInfo prop in proparray)
			{
				PropertyAttributes attrs = prop.Attributes;
				mObject.manager().msg(0," ->Property '{0}' (Read={1},Write={2},Special={3},Attr={4})",
					prop.ToString(),
					prop.CanRead, prop.CanWrite,
					prop.IsSpecialName,
					attrs);
			}
		}
	} 

	public PropertyInfo getPropertyInfo(int pLine)
	{	
		// Only lines below the stored count are searched; any larger line falls through to null.
		if (pLine < mPropCount)
		{
			PropertyInfo[] proparray = mObject.getType().GetProperties();
			int metaid = mMetaDataID[pLine];
			foreach (PropertyInfo prop in proparray)
			{
				if (metaid == prop.MetadataToken && mModules[pLine] == prop.Module)
				{	return prop;
				}
			}
		}
		return null;
	}


	public String getInfo(int pLine)
	{
		String	sval = "";
		PropertyInfo prop = getPropertyInfo(pLine);

		if (prop != null)
		{
			int	info = mObject.manager().getPropInfoByte(prop);
			// The result is the info text, then the type text, then the property name, with each
			// of the last two followed by an exclamation mark.
			sval = sval + mObject.manager().getInfoString(info) +
				mObject.manager().getType(prop.PropertyType) + "!" + prop.Name + "!";

			return sval;
		}
		return null;
	}


	public int getFlags(int pLine)
	{
		PropertyInfo prop = getPropertyInfo(pLine);
		if (prop != null)
		{
			// The same info byte that getInfo turns into text, returned raw.
			return mObject.manager().getPropInfoByte(prop); 
		}
		return 0;
	}

	public String getName(int pLine)
	{
		PropertyInfo prop = getPropertyInfo(pLine);
		if (prop != null)
		{
			return prop.Name; 
		}
		return "";
	}

}
//eof class
