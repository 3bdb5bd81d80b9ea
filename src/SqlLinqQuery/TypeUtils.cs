/*
 * Reflection helpers. GetElementType finds the T of an IEnumerable<T> that a type implements and
 * returns the type itself when there is none. GetUnderlyingType strips Nullable<>.
 */
using System;
using System.Collections;
using System.Collections.Generic;
namespace Alsano.SqlUtils.SqlLinqQuery;

internal static class TypeUtils
{
	internal static Type GetElementType(Type seqType, out bool isIEnumerable)
	{
		isIEnumerable = false;
		Type ienum = FindIEnumerable(seqType);
		if (ienum == null) return seqType;
		isIEnumerable = true;
		return ienum.GetGenericArguments()[0];
	}

	private static Type FindIEnumerable(Type seqType)
	{
		// A string is excluded so that it is not taken as a sequence of char: string gives string
		// with isIEnumerable false.
		if (seqType == null || seqType == typeof(string))
			return null;
		if (seqType.IsArray)
			return typeof(IEnumerable<>).MakeGenericType(seqType.GetElementType());
		// Generic arguments are tried first, so List<int> gives int. Otherwise interfaces and then
		// base types are searched, so Dictionary<K, V> reaches IEnumerable<KeyValuePair<K, V>>
		// through its interfaces.
		if (seqType.IsGenericType)
		{
			foreach (Type arg in seqType.GetGenericArguments())
			{
				Type ienum = typeof(IEnumerable<>).MakeGenericType(arg);
				if (ienum.IsAssignableFrom(seqType))
				{
					return ienum;
				}
			}
		}
		Type[] ifaces = seqType.GetInterfaces();
		if (ifaces != null && ifaces.Length > 0)
		{
			foreach (Type iface in ifaces)
			{
				Type ienum = FindIEnumerable(iface);
				if (ienum != null) return ienum;
			}
		}
		if (seqType.BaseType != null && seqType.BaseType != typeof(object))
		{
			return FindIEnumerable(seqType.BaseType);
		}
		return null;
	}

	internal static Type GetUnderlyingType(Type propertyType)
	{
		Type nonNullableType = Nullable.GetUnderlyingType(propertyType);
		if (nonNullableType != null)
		{
			propertyType = nonNullableType;
		}

		return propertyType;
	}
}
