/*
 * Keeps this assembly registered once, from where it is loaded now, in the expression library
 * registry. Entries with no type, or with the same DLL file name but from another assembly, are
 * unregistered. This assembly's location is registered only if no entry already resolves to it.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Sage.Expressions.Line50
{
	[Guid("5BAB6A12-7939-337F-AD5A-310E3BAA3ADA"), ComVisible(true)]
	public interface IExpressionRegistration
    {   
        bool Register();
    }
	[Guid("339B6513-FFF4-3A30-8DF5-46736271C3F1"), ComVisible(true)]
	public class Registration: IExpressionRegistration
	{
        [ComVisible(true)]
		public bool Register()
		{
            const string registerName = "Sage.Expressions.Line50.dll";
			ExpressionLibraryRegistry registry = ExpressionLibraryRegistry.Current;
			var registered = registry.Registered;
            bool foundDll = false;
            var deleteList = new System.Collections.Generic.List<string>();
            foreach(var regEl in registered)
            {
                // Because && binds tighter than ||, a null Type alone is enough to remove an
                // entry, and the else branch never reads a null Type.
                if (regEl.Type == null || Path.GetFileName(regEl.Filename).CompareTo(registerName) == 0 && regEl.Type.Assembly !=  typeof(Registration).Assembly) 
                {
					// unregister a DLL that is in a different location.
					deleteList.Add( regEl.Filename);
				}
                else if(regEl.Type.Assembly == typeof(Registration).Assembly)
                {
                    foundDll = true;
                }
            }
            foreach( string regName in deleteList)
            {
           		registry.Unregister(regName);	
            }
            if( !foundDll)
			    registry.Register(typeof(Registration).Assembly.Location);
			return true;
		}
	}
}
