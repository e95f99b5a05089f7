/*
 * The entry point can install an assembly resolver over directories named in the first argument.
 * It then runs the WebGL player build program and turns any exception into exit code 1 after
 * printing it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

public static class PlayerBuildProgramTypeWrapper
{
    public static void Run(string[] args)
    {
        using (var program = new WebGLPlayerBuildProgram.WebGLPlayer(args))
        program.RunBuildProgram();
    }
}

public class Program
{
    static string[] s_AssemblySearchDirs;
    /// <summary>
    /// An already loaded assembly with the same full name is reused. Otherwise each search
    /// directory is checked for the simple name with ".dll" and then ".exe". Returning null lets
    /// resolution fail.
    /// </summary>
    static Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
    {
        var loadedAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);
        if (loadedAssembly != null)
            return loadedAssembly;

        foreach (var searchDir in s_AssemblySearchDirs)
        {
            var fileBasePath = searchDir + "/" + args.Name.Split(',')[0];
            var assemblyPath = fileBasePath + ".dll";
            if (File.Exists(assemblyPath))
                return Assembly.LoadFrom(assemblyPath);

            assemblyPath = fileBasePath + ".exe";
            if (File.Exists(assemblyPath))
                return Assembly.LoadFrom(assemblyPath);
        }
        return null;
    }

    internal static int Main(string[] args)
    {
        try
        {
            if (args.Length != 0)
            {
                // The first argument lists directories separated by the platform path separator.
                // The handler is registered only after s_AssemblySearchDirs is set, so it never
                // sees a null list.
                s_AssemblySearchDirs = args[0].Split(Path.PathSeparator);
                AppDomain.CurrentDomain.AssemblyResolve += MyResolveEventHandler;
            }

            // The full argument array is passed on, including the search-directory argument.
            PlayerBuildProgramTypeWrapper.Run(args);
        }
        catch (Exception e)
        {
            return HandleException(e);
        }
        return 0;
    }

    private static int HandleException(Exception e)
    {
        // If the exception was thrown from inside reflection, unwrap it
        if (e is TargetInvocationException t)
            return HandleException(t.InnerException);

        // Any exception that is not a reflection wrapper is printed in full, and the process exits
        // with 1.
        Console.WriteLine(e.ToString());
        return 1;
    }
}
