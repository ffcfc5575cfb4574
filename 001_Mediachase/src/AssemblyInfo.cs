using System;
using System.Reflection;
using System.Runtime.CompilerServices;

//
// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
//
[assembly: AssemblyTitle("Alert Service Interface Assembly")]
[assembly: AssemblyDescription("Interface for Remote .NET Alert Service.")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Mediachase")]
[assembly: AssemblyProduct("IBN 4.1 Server")]
[assembly: AssemblyCopyright("(c) 2001-2004 Mediachase Inc.  All rights reserved.")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: AssemblyKeyFile("..\\..\\Mediachase.snk")]

//
// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//
[assembly: AssemblyVersion("4.1.24.*")]
