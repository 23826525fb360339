/*
 * Runs the shield either as a Windows service or from the command line, choosing the mode from the
 * first argument. With no arguments, control goes to the service control manager. "--list" and
 * "--restore" open the quarantine vault with machine-scope data protection. "--console" parses its
 * options into a ShieldSettings and runs a ShieldHost for a fixed number of seconds, printing each
 * event to standard output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using CyleTix.Legacy;

namespace CyleTix.Win7Shield;

/// <summary>
/// Entry point: runs as the Windows service, or lists and restores quarantined files.
/// <para>
/// The console mode runs the same host the service uses, against one or more given
/// folders, for a fixed number of seconds.
/// </para>
/// </summary>
internal static class Program
{
    /// <summary>
    /// Exit codes are 0 on success, 1 when a restore fails and 2 after printing usage; option
    /// errors in console mode throw ArgumentException instead of returning a code.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            // The service control manager starts the service without arguments.
            System.ServiceProcess.ServiceBase.Run(new ShieldService());
            return 0;
        }

        var settings = new ShieldSettings();
        switch (args[0])
        {
            case "--list":
                {
                    var vault = new Win7Vault(settings.VaultFolder, DataProtectionScope.LocalMachine, false);
                    foreach (VaultRecord record in vault.List())
                    {
                        Console.WriteLine($"{record.Id}  {record.QuarantinedUtc:o}  {record.DetectionName}  {record.OriginalPath}");
                    }
                    return 0;
                }

            case "--restore":
                // A restore without exactly one record id breaks out of the switch and falls
                // through to the usage message.
                if (args.Length != 2)
                {
                    break;
                }
                if (!new Win7Vault(settings.VaultFolder, DataProtectionScope.LocalMachine, false).Restore(args[1]))
                {
                    Console.Error.WriteLine("Record " + args[1] + " was not restored.");
                    return 1;
                }
                Console.WriteLine("Restored.");
                return 0;

            case "--console":
                return RunConsole(args, settings);
        }

        Console.Error.WriteLine(
            "Usage: MelreNo [--list | --restore <id> | --console --root <folder> --state <folder> --vault <folder> [--definitions <folder>] [--user-vault <folder>] [--seconds <n>] [--no-process]]");
        return 2;
    }

    private static int RunConsole(string[] args, ShieldSettings settings)
    {
        // Console runs watch only the folders given on the command line, with no
        // excluded folders.
        var roots = new List<string>();
        // Without "--seconds", the console host runs for 60 seconds.
        int seconds = 60;
        settings.ExcludedFolders.Clear();

        for (int i = 1; i < args.Length; i++)
        {
            // Next advances the shared loop index, so the for loop's own increment skips the
            // consumed value: for "--root C:\a", i moves from "--root" to "C:\a" and the loop then
            // continues after it.
            string Next()
            {
                if (++i >= args.Length)
                {
                    throw new ArgumentException("Missing value for " + args[i - 1]);
                }
                return args[i];
            }

            switch (args[i])
            {
                case "--root": roots.Add(Path.GetFullPath(Next())); break;
                case "--state": settings.StateFolder = Path.GetFullPath(Next()); break;
                case "--vault": settings.VaultFolder = Path.GetFullPath(Next()); break;
                case "--definitions": settings.DefinitionsFolder = Path.GetFullPath(Next()); break;
                // Besides the folder, this option changes HandoverMs to 2000.
                case "--user-vault": settings.UserVaultRoot = Path.GetFullPath(Next()); settings.HandoverMs = 2000; break;
                // A non-numeric value throws FormatException; the invariant culture keeps parsing
                // the same on every locale.
                case "--seconds": seconds = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                case "--no-process": settings.WatchProcesses = false; break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }

        if (roots.Count == 0)
        {
            throw new ArgumentException("--console needs at least one --root");
        }
        settings.Roots = roots;

        using var host = new ShieldHost(
            settings,
            e => Console.WriteLine($"{e.Kind} action={e.Action} threat={e.Threat} path={e.Path} {e.Detail}"));
        // READY is printed only after Start returns; the host is disposed by the using declaration
        // when the sleep ends and the method returns.
        host.Start();
        Console.WriteLine("READY");
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
        return 0;
    }
}
