using System;
using System.IO;
using System.Management;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

using Autodesk.ProcessPower.ProjectManager;
using db = Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.PlantInstance
{
    public class PlantApplication
    {
        public delegate void CurrentProjectOpenedEventHandler();
        public delegate void CurrentProjectToBeClosedEventHandler();

        public static event CurrentProjectToBeClosedEventHandler CurrentProjectToBeClosedEvent;
        public static event CurrentProjectOpenedEventHandler CurrentProjectOpenedEvent;

        static private PlantProject s_currentProject = null;

        private PlantApplication()
        {
        }

        /// <summary>
        /// Returns the current plant project for the application. This property is set when the user does a File-Open in PPI or changes the
        /// current project.
        /// </summary>
        public static PlantProject CurrentProject { get { return s_currentProject; } }

        /// <summary>
        /// This method sets the current project property and also raises the events indicating different states in that process.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="bCloseCurrent"></param>
        static public void SetCurrentProject( PlantProject value, bool bCloseCurrent )
        {
            if( value != null )
                WriteProjectPathToRegistry( value.FileName );

            // Raised whenever the project changes, even when bCloseCurrent is false, and before
            // Close, so handlers still see the old project through CurrentProject.
            if( ( s_currentProject != null ) && ( s_currentProject != value ) )
            {
                if( CurrentProjectToBeClosedEvent != null )
                    CurrentProjectToBeClosedEvent();
            }

            if( bCloseCurrent )
            {
                if( ( s_currentProject != null ) && ( s_currentProject != value ) )
                {
                    s_currentProject.Close();

                    // An empty path writes no per-process value, but it blanks the default value
                    // and still prunes stale entries.
                    if( value == null )
                        WriteProjectPathToRegistry( String.Empty );
                }
            }

            // Assigned before the opened event so handlers read the new project. Re-setting the
            // same non-null project skips the closing steps but raises the opened event again.
            s_currentProject = value;

            //if project is being changed, serialization is unnecessarily marking the
            //new project modified. So disabling the timestamp here
            using( ProjectTimestampScope projectTimestampScope = new ProjectTimestampScope( s_currentProject ) )
            {
                if( s_currentProject != null )
                {
                    if( CurrentProjectOpenedEvent != null )
                        CurrentProjectOpenedEvent();
                }
            }
        }

        public static Project ProjectPart( string sPartType )
        {
            Project retProject = null;
            // Null when no project is current or the project has no part of that type.
            if( s_currentProject == null ) { return retProject; }

            if( s_currentProject.ProjectParts.Contains( sPartType ) ) { retProject = s_currentProject.ProjectParts[ sPartType ]; }

            return retProject;
        }

        /// <summary>
        /// This method is used by the UI to store the project path to the registry and make it available to other
        /// Autodesk.PROCESS Power applications such as SpecBuilder.
        /// </summary>
        /// <param name="projpath"></param>
        static private void WriteProjectPathToRegistry( string projpath )
        {
            // Null means nothing to record; an empty string still clears the default value.
            if( projpath == null ) { return; }

            // We want every AutoCAD instance to have its own current project in the Registry.
            // By putting in a subkey with the ID of the AutoCAD process we keep it out of the way of other AutoCAD instances.
            Process procThis = Process.GetCurrentProcess();
            string strID = procThis.Id.ToString();

            string regPath = SystemObjects.DynamicLinker.ProductKey + @"\ProcessPower\CurrentProject";

            RegistryKey rk = Registry.CurrentUser.CreateSubKey( regPath );
            try
            {
                // Put a value for our process ID
                if( !String.IsNullOrEmpty( projpath ) ) { rk.SetValue( strID, projpath ); }

                // This will say "<No Name>" for the Unnamed value that we have
                rk.SetValue( null, projpath );

                // For house-keeping purposes, get all the visible AutoCAD processes into an array
                Process[] theProcesses;

                // Only processes named acad count as live, so values written by a host running
                // under another process name are deleted on the next write, including this
                // process's own.
                theProcesses = Process.GetProcessesByName( "acad" );


                // This will loop over the names of the values we've stashed away, and if we can't find them in our current set of
                // visible AutoCAD processes, delete that value.
                foreach( string strValue in rk.GetValueNames() )
                {
                    // The unnamed default value has an empty name, so it is never pruned.
                    if( !String.IsNullOrEmpty( strValue ) )
                    {
                        // I guess this is going to raise apprehension: doing a linear search through an array! What a waste!
                        // Hey, you can try it with a Hashtable or something else fancy but the array's never going to get
                        // much more than a couple of items, so going through all this insufficient abtraction is pointless.
                        bool bFound = false;
                        for( int i = 0; i < theProcesses.Length; i++ )
                        {
                            string sId = theProcesses[ i ].Id.ToString();
                            // Value names are process IDs written as decimal strings, so the match
                            // uses the same string form.
                            if( sId == strValue )
                            {
                                bFound = true;
                                break;
                            }
                        }
                        // With false, a value that is already gone raises no exception.
                        if( !bFound ) { rk.DeleteValue( strValue, false ); }
                    }
                }
            }
            finally
            {
                if( rk != null ) { rk.Dispose(); }
            }
        }
    }
}
