/*
 * Runs an external command-line tool synchronously and points its DCMDICTPATH environment variable
 * at the dicom.dic file in the dcmtk folder beside the executing assembly. Outside a web request
 * the command path is resolved against the assembly's folder; inside one it is resolved against
 * the parent of the site's mapped root. Both output streams are captured and written to Logator
 * after the tool exits. Only failures to start the process are rethrown.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Web;

namespace RenbeBex{
  public sealed class Utils{
    private Utils(){}

    private static bool binariesValidated = false;
    /// <summary>
    /// Computed once at type initialization: the dicom.dic file inside the dcmtk folder beside the
    /// executing assembly.
    /// </summary>
    private static string DCMDICTPATH = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"dcmtk") 
                          + Path.DirectorySeparatorChar + "dicom.dic";

    public static void ExeCommand(string commandName, string arguments){
      if(!binariesValidated){
        CheckBinaries();
        binariesValidated = true;      
      }

      Process process = new Process();

      // override environment variable to process
      // compiled with Microsoft Visual C++ /MD
      string dcmDicPath = Environment.GetEnvironmentVariable("DCMDICTPATH");
      // StartInfo's environment begins as a copy of this process's environment. Remove comes first
      // because Add throws on an existing key, and Remove does nothing when the key is absent.
      if(dcmDicPath != DCMDICTPATH){
        process.StartInfo.EnvironmentVariables.Remove("DCMDICTPATH");
        process.StartInfo.EnvironmentVariables.Add("DCMDICTPATH", DCMDICTPATH);
      }

      process.StartInfo.WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

      if (System.Web.HttpContext.Current != null)
      {
        // Throws if the name has fewer than two characters.
        commandName = commandName.Remove(0, 2); // strip the leading two characters, e.g. the "./" of a relative path
        string directoryName = System.IO.Directory.GetParent(System.Web.HttpContext.Current.Server.MapPath(string.Empty)).FullName;
        commandName = System.IO.Path.Combine(directoryName, commandName);
      }
      else
      {
        commandName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), commandName);
      }
      process.StartInfo.UseShellExecute = false;
      process.StartInfo.FileName = commandName;
      process.StartInfo.Arguments = arguments;      
      process.StartInfo.CreateNoWindow = true;
      process.StartInfo.RedirectStandardOutput = true;
      process.StartInfo.RedirectStandardError = true;

      try
      {
        Logator.Info(string.Format("commandName path:: <{0}>", commandName));
        Logator.Info(string.Format("commandArgs :: <{0}>", arguments));

        process.Start();

      }
      catch (Exception e) 
      {
        Logator.Error(string.Format("error while executing {0}:: <{1}>", commandName, e.Message), e);
        throw;
      }
      
      // Both outputs are read before WaitForExit, standard error alongside standard output, so
      // the tool is not left blocked on either full pipe.
      var errorsRead = process.StandardError.ReadToEndAsync();
      // Blocks until the tool closes standard output, so this call waits for the tool's whole run.
      string info = process.StandardOutput.ReadToEnd();
      string errors = errorsRead.Result;

      process.WaitForExit();
      process.Dispose();

      // Neither output text nor the tool's exit code makes this method fail; they only reach the
      // log.
      if(info.Length != 0){
        Logator.Info("Standard output in " + commandName + ": " + info);
      }

      if(errors.Length != 0){
        Logator.Error("Standard error in " + commandName + ": " + errors);
      }
    }

    private static void CheckBinaries(){
      return;
    }
  }
}
