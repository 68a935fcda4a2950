/*
 * Starts an instance only when given exactly seven arguments. It first makes missing assemblies
 * load from the directory given as the fourth argument. It then reflects to the public static
 * PenguinServerMercatorInstance.Program2.Do, passes it the full argument array and awaits the Task
 * it returns.
 */
using MercatorUi;
using System.Reflection;
using System.Security.Cryptography;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection.Emit;
using System.ComponentModel.DataAnnotations;
using System.IO.MemoryMappedFiles;

class Program
{
  static async Task Main(string[] args)
  {
    // With any other argument count, Main returns at once and nothing runs.
    if (args.Length == 7)
    {
      var mainDir = args[3];
      #region Attention FIRST : ecouter les DLL
      Log(mainDir + " used by AppDomain.CurrentDomain.AssemblyResolve");
      // Attached before Program2 is looked up, so that assemblies it needs can be found in
      // mainDir.
      AppDomain.CurrentDomain.AssemblyResolve += delegate (object s, ResolveEventArgs e)
      {
        Log($"AssemblyResolve {e.Name}");
        if (e.Name.Contains(".resources"))
          return null;
        // An assembly already loaded under the same full name is returned, so it is not loaded a
        // second time.
        Assembly loadedAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == e.Name);
        if (loadedAssembly is object)
          return loadedAssembly;
        string path = Path.Combine(mainDir, e.Name.Split(',') [0] + ".dll");
        try
        {
          Log($"Loading {path}");
          return Assembly.LoadFrom(path);
        }
        catch (Exception ex)
        {
          Log(path + " " + ex.Message);
          return null;
        }
      };
      #endregion
      var typeProgram2 = Assembly.GetExecutingAssembly().GetType("PenguinServerMercatorInstance.Program2");
      // If Program2 or a public static Do is absent, or Do returns no Task, a null is dereferenced
      // and Main throws NullReferenceException.
      var task = typeProgram2.GetMethod("Do", BindingFlags.Static | BindingFlags.Public).Invoke(null, new object[] {args}) as Task;
      await task;
    }
  }

  internal static void Log(string message)
  {
  }
}
