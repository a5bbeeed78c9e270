/*
 * Loads filter assemblies from a file path, either creating a named type as ISPAMfilter or listing
 * the public types that derive from MarshalByRefObject and implement ISPAMfilter; being
 * MarshalByRefObject itself, it can be called across a remoting boundary.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Security.Policy;

namespace PellaLor.Enterprise
{
	using Interface;

	internal sealed class FilterFactory : MarshalByRefObject
	{
		private const BindingFlags _BindingFlags = BindingFlags.Public | 
			BindingFlags.Instance | BindingFlags.CreateInstance;

		public FilterFactory() 
		{
		}

		public ISPAMfilter CreateInstance(string assemblyFilename, string assemblyTypeName, object[] arguments = null)
		{
			// The type name is matched ignoring case, and the cast throws if the created type does
			// not implement ISPAMfilter.
			return (ISPAMfilter) Activator.CreateInstanceFrom(assemblyFilename, assemblyTypeName, true, 
				_BindingFlags, null, arguments, null, null, null).Unwrap();
		}

		public string[] ValidTypeNames(string assemblyFilename)
		{
			Assembly a = null;
			try
			{
				a = Assembly.LoadFrom(assemblyFilename);
			}
			catch
			{
                // An unloadable file yields an empty list rather than an exception.
                return new string[0];
			}

			ArrayList names = new ArrayList();
			// A failure here returns whatever names were collected before it.
			try
			{
				Type iSPAMfilter = typeof(ISPAMfilter);

				Type[] types = a.GetTypes();
				foreach (Type type in types)
				{
					if (type.IsMarshalByRef && Array.IndexOf(type.GetInterfaces(), iSPAMfilter) > -1)
						names.Add(type.FullName);
				}
			}
			catch
			{
			}

			return (string[]) names.ToArray(typeof(string));
		}
	}
}
