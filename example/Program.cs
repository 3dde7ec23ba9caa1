// The start's entry: runs the plug-in in the stand-ins until the mailbox's `quit`; see README "Run".
using System;
using PeakFortnite.Example;

// The run's folder: the first argument, else the mailbox folder (PEAK_BUILD_LAB), else ./lab.
string runDir = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("PEAK_BUILD_LAB") ?? "lab";
LabHost.Start(runDir);
LabHost.Run();
