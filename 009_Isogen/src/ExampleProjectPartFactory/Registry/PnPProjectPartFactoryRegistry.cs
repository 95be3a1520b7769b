/*
 * Maps part names to factory objects, caching each one in a static dictionary that fills on
 * demand. GetFactory and IsEnlisted check the cache first. On a miss, LoadFromTagRegistryFile
 * reads ProjectPartRegistry.xml from the AutoCAD install path, resolves the entry's factory type
 * by reflection, builds it with its parameterless constructor and stores it through Enlist. Names
 * that callers enlist directly never reach the XML.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.Interop;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ProcessPower.ProjectManager;

namespace Autodesk.ProcessPower.PlantInstance
{
	public class PnPProjectPartFactoryRegistry
	{
		static Dictionary<string, PnPProjectPartFactory> m_reg = new Dictionary<string,PnPProjectPartFactory>();

		/// <summary>
		/// Returns true only when a factory was built and enlisted; a missing file also shows a
		/// message box. The XML is parsed again on every call.
		/// </summary>
		private static bool LoadFromTagRegistryFile(string partName)
		{
            AcadApplication app = (AcadApplication)Application.AcadApplication;
            string strPath = app.Path;
            string filename = Path.Combine(strPath, "ProjectPartRegistry.xml");
            if (!File.Exists(filename))
            {
                string sMessage = string.Format(Autodesk.ProcessPower.ProjectManager.LocalResources.IDS_PROJECT_XML_NOTFOUND, filename);
                System.Windows.Forms.MessageBox.Show(sMessage, Autodesk.ProcessPower.ProjectManager.LocalResources.IDS_PROJECT_XML_NOTFOUND_TITLE);
                return false;
            }
            PnPProjectPartRegistry projPartRegistry = PnPProjectPartRegistry.FromXmlFile(filename);
			if( projPartRegistry.Contains( partName ) )
			{
				ConstructorInfo constructor = null;
				PnPProjectPartType projPartType = projPartRegistry[partName];
				string parttype = projPartType.Name;
				string assemblyfile = projPartType.AssemblyFile;

				Type factoryType = null;
                if (!String.IsNullOrEmpty(projPartType.AssemblyFile))
                {
                    // An absolute AssemblyFile comes through Path.Combine unchanged, so
                    // "C:\x\f.dll" stays as it is while "f.dll" resolves inside the AutoCAD
                    // folder.
                    assemblyfile = Path.Combine(strPath, assemblyfile);
                    try
                    {
                        Assembly asm = System.Reflection.Assembly.LoadFrom(assemblyfile);
                        factoryType = asm.GetType(projPartType.FactoryType);
                    }
                    catch { }
				}
				else
				{
					// Without an assembly file, the type name must be assembly-qualified unless
					// the type is in the calling assembly or mscorlib.
					factoryType = Type.GetType(projPartType.FactoryType);
				}
                
				object theObject = null;

                if (factoryType == null) { return false; };

                constructor = factoryType.GetConstructor(Type.EmptyTypes);
                if (constructor != null) { theObject = constructor.Invoke(null); }

				PnPProjectPartFactory factory = null;
				try
				{
					// A null object casts to null; an object of another type throws
					// InvalidCastException, which leaves factory null.
					factory = (PnPProjectPartFactory)theObject;
				}
				catch (Exception) { }

                if (factory != null)
                {
                    Enlist(projPartType.Name, factory);
                    return true;
                }
			}

			return false;
		}

		public static void Enlist(string strName, PnPProjectPartFactory factory)
		{
            if (string.IsNullOrEmpty(strName) || factory == null) return;

            // Dictionary.Add throws ArgumentException for a name that is already enlisted.
            m_reg.Add(strName, factory);
		}

		public static PnPProjectPartFactory GetFactory(string strName)
		{
            if (string.IsNullOrEmpty(strName)) return null;

		    if(m_reg.ContainsKey(strName)) { return m_reg[strName]; }

			if (LoadFromTagRegistryFile(strName)) { return m_reg[strName]; }

			return null;
		}

		public static bool IsEnlisted(string strName)
		{
            if (string.IsNullOrEmpty(strName)) return false;

            if (m_reg.ContainsKey(strName)) { return true; }

			// Checked again because the loader enlists under the entry's Name rather than under
			// strName.
			if (LoadFromTagRegistryFile(strName) && m_reg.ContainsKey(strName)) { return true; }

			return false;
		}
	}
}
