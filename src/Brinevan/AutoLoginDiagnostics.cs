/*
 * Appends timestamped diagnostic lines for one auto-login run to autologin.log in the given
 * folder, and on failure builds a one-line summary of the run's phase, stage and flags plus the
 * state of the game and host processes. Failure writes that summary and the stack trace to the
 * log, then attaches the summary and the log paths to the exception's Data under SummaryKey and
 * LogsKey so the catcher can report them. The stopwatch starts at construction, so every
 * elapsed_ms counts from then.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.IO.Compression;
using System.Diagnostics;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Threading;
using System.Windows.Forms;
using System.Windows;
using System.Globalization;
[assembly: System.Reflection.AssemblyVersion("0.8.22.0")]
namespace Brinevan
{
internal sealed class AutoLoginDiagnostics
{
    internal const string SummaryKey="Brinevan.AutoLogin.Summary";
    internal const string LogsKey="Brinevan.AutoLogin.Logs";
    private readonly string folder;
    private readonly string run;
    private readonly Process game;
    private readonly int gamePid;
    /// <summary>
    /// Host may be assigned after construction; while it is null, ProcessState reports it as
    /// host=not_started.
    /// </summary>
    internal Process Host;
    private readonly Stopwatch elapsed=Stopwatch.StartNew();
    internal AutoLoginDiagnostics(string folder,string run,Process game)
    {
        this.folder=folder;
        this.run=run;
        this.game=game;
        // Trace uses this cached id rather than querying game on every line.
        gamePid=game.Id;
    }
    internal void Trace(string line)
    {
        // Any failure to create the folder or append the line is swallowed, so logging never
        // throws into the caller and a lost line goes unnoticed.
        try
        {
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder,"autologin.log"),
                DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture)+" run="+run+" pid="+gamePid+" tid="+Thread.CurrentThread.ManagedThreadId+" elapsed_ms="+elapsed.ElapsedMilliseconds+" "+line+Environment.NewLine,
                Encoding.UTF8);
        }
        catch(Exception){ }
    }
    internal static string ErrorCode(Exception error)
    {
        string code=error.GetType().FullName+" HResult=0x"+error.HResult.ToString("X8",CultureInfo.InvariantCulture);
        Win32Exception win32=error as Win32Exception;
        if(win32!=null) code+=" Win32Error="+win32.NativeErrorCode;
        else if((error.HResult&unchecked((int)0xFFFF0000))==unchecked((int)0x80070000)) code+=" Win32Error="+(error.HResult&0xFFFF);
        return code;
    }
    internal static string ProcessState(Process process,string label)
    {
        if(process==null) return label+"=not_started";
        try
        {
            process.Refresh();
            bool exited=process.HasExited;
            string text=label+"_pid="+process.Id+" "+label+"_exited="+exited;
            // ExitCode is cast to uint so negative codes print as their bit pattern, for example
            // -1 as 0xFFFFFFFF.
            if(exited) text+=" "+label+"_exit=0x"+((uint)process.ExitCode).ToString("X8",CultureInfo.InvariantCulture);
            return text;
        }
        catch(Exception error)
        {
            // If querying the process throws, its error code goes into the text instead of
            // propagating, so Failure still completes.
            return label+"_state_unavailable="+ErrorCode(error);
        }
    }
    internal void Failure(Exception error,string phase,int stage,string state,bool sent,bool timeout,bool cancelled)
    {
        string summary="run="+run+" phase="+phase+" last_stage="+stage+" last_state="+state+" credentials_sent="+sent+" timeout="+timeout+" cancelled="+cancelled+" elapsed_ms="+elapsed.ElapsedMilliseconds;
        string observed=ProcessState(game,"game")+" "+ProcessState(Host,"host");
        Trace("FAILED "+summary+" "+observed+" "+ErrorCode(error));
        if(!String.IsNullOrEmpty(error.StackTrace)) Trace("FAILURE_STACK "+error.StackTrace);
        // Setting by key overwrites any value left under the same keys by an earlier call.
        error.Data[SummaryKey]=summary+" "+observed;
        // Both paths go into one newline-separated value; this class appends only to
        // autologin.log.
        error.Data[LogsKey]=Path.Combine(folder,"autologin.log")+Environment.NewLine+Path.Combine(folder,"autologin-native.log");
    }
}
}
