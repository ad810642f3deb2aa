/*
 * Entry point that runs one full account collection and database save, blocking until it finishes.
 */
using System;

using MinoTia.WMI_UserGroup.DTO;
using System.DirectoryServices;
using System.Security.Principal;
using System.Reflection;
using System.IO;

namespace MinoTia.WMI_UserGroup
{
    class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Sets the working directory to the executable's folder, so relative paths resolve
            // from there rather than from where the process was started.
            Uri uriCodeBase = new Uri(Assembly.GetExecutingAssembly().CodeBase);
            Environment.CurrentDirectory = Path.GetDirectoryName(uriCodeBase.LocalPath);

            AdministrativeFunctions administrativeFunctions = new AdministrativeFunctions();
            // An exception from the worker thread is rethrown here and leaves Main unhandled.
            administrativeFunctions.InsertDBAllGroupUsersAndDomainOnThread();

        }
    }
}
