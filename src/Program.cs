/*
 * Builds one include list from the C/C++ sources in a folder by following each matching file's
 * quoted #include lines recursively, emitting headers after the headers they depend on, followed
 * by includes of the input files themselves. ProcessFile walks the includes depth-first, using the
 * static Recursion list as the current include stack and Ban to skip files that closed a cycle.
 * Main deduplicates what ProcessFile returns into IncludeLines. Missing files, cycle traces and,
 * with -r, a report of who includes what are appended as comment lines before the list is written
 * out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ConsoleApplication2 {
    /// <summary>
    /// One pair recorded under -r: a quoted include name and the base name of the file containing
    /// it; References holds each pair at most once.
    /// </summary>
    class DoubleString {
        public string Include;
        public string Reference;
    }

    class Program {
        static string InputFolderName;
        static string FileFilter;
        static string OutputFileName;
        static bool DoReferences = false;
        static List<string> Includes = new List<string>();
        /// <summary>
        /// Output lines collected so far, also consulted during traversal to skip lines already
        /// emitted.
        /// </summary>
        static List<string> IncludeLines = new List<string>();
        static List<string> Missing = new List<string>();
        static List<string> Files = new List<string>();
        static List<DoubleString> References = new List<DoubleString>();
        /// <summary>
        /// Base names of the files currently being processed, outermost first; Main clears it
        /// before each top-level file.
        /// </summary>
        static List<string> Recursion = new List<string>();
        static List<string> Circular = new List<string>();
        /// <summary>
        /// Base names of files that hit a cycle; ProcessFile returns an empty list for them from
        /// then on, across all top-level files.
        /// </summary>
        static List<string> Ban = new List<string>();

        static List<string> ProcessFile(string filename) {
            // Text after the last backslash; with no backslash LastIndexOf gives -1, so the whole
            // name is used.
            var basefile = filename.Substring(filename.LastIndexOf("\\") + 1);
            if (Ban.Contains(basefile)) return new List<string>();

            Recursion.Add(basefile);
            Console.Write("processing: " + filename + " (");
            var lines = File.ReadAllLines(filename);

            Console.WriteLine(lines.Count() + " lines)...");
            var result = new List<string>();
            for (var lineno = 0; lineno < lines.Count(); lineno++) {
                var line = lines[lineno];
                if (line.Contains("#include")) {
                    // Rest of the line after the directive, minus leading spaces and tabs, e.g.
                    // `#include   "a.h"` gives `"a.h"`; forms that are neither quoted nor angled
                    // are ignored.
                    var StringPart = line.Substring(line.IndexOf("#include") + "#include".Length).TrimStart(new[] { ' ', '\t' });
                    if (StringPart.StartsWith("\"") && StringPart.EndsWith("\"")) {
                        // local includes
                        var fileinfo = StringPart.Trim(new[] { '"' });
                        if (!IncludeLines.Contains(fileinfo)) {
                            if (DoReferences) {
                                if (!Includes.Contains(fileinfo)) Includes.Add(fileinfo);
                                var found = false;
                                foreach (var dstr in References) if ((dstr.Include == fileinfo) && (dstr.Reference == basefile)) found = true;
                                if (!found) {
                                    var ds = new DoubleString();
                                    ds.Include = fileinfo;
                                    ds.Reference = basefile;
                                    References.Add(ds);
                                }
                            }

                            // A relative name is resolved against the process's current directory,
                            // not the including file's folder.
                            if (File.Exists(fileinfo)) {
                                var basefileinfo = fileinfo.Substring(fileinfo.LastIndexOf("\\") + 1);
                                // Already on the stack means a cycle. With Recursion [x.cpp, a.h,
                                // b.h] and b.h including a.h, the trace is x.cpp, then "!" a.h
                                // indented one space, b.h indented two, then "-> a.h" indented
                                // three.
                                if (Recursion.Contains(basefileinfo)) {
                                    Circular.Add("// circular reference detected:");
                                    int indent = 0;
                                    foreach (var rec in Recursion) {
                                        if (rec == basefileinfo) Circular.Add("// !  " + new string(' ', indent++) + rec);
                                        else Circular.Add("//    " + new string(' ', indent++) + rec);
                                    }
                                    Circular.Add("// ! " + new string(' ', indent++) + "-> " + fileinfo);

                                    // The last stack entry is the current file; it is banned and
                                    // popped, and returning empty drops whatever it had gathered,
                                    // while its caller carries on.
                                    Ban.Add(Recursion[Recursion.Count - 1]);
                                    Recursion.RemoveAt(Recursion.Count - 1);
                                    return new List<string>();
                                }

                                var childlines = ProcessFile(fileinfo);
                                // Lines Main has already emitted are skipped; repeats inside
                                // result are left for Main to drop.
                                foreach (var childline in childlines) if (!IncludeLines.Contains(childline)) result.Add(childline);
                            }
                            else {
                                // lineno is zero-based, so one is added for the message.
                                var missing = "// not found! \"" + fileinfo + "\" (referenced in '" + filename + "', line " + (lineno + 1) + ")";
                                if (!Missing.Contains(missing))
                                    Missing.Add(missing);
                            }
                        }
                    }
                    else if (StringPart.StartsWith("<") && StringPart.EndsWith(">")) {
                        //system includes
                        result.Add("// #include <" + StringPart.Trim(new[] { '<', '>' }) + ">");
                    }
                }
            }

            // Non-.cpp files list themselves after all their dependencies, giving dependency-first
            // order; .cpp files contribute only what they include.
            if (!filename.ToLower().EndsWith(".cpp")) result.Add("#include \"" + filename + "\"");

            // Pops the entry pushed at the start; the early returns either never pushed or popped
            // themselves.
            Recursion.RemoveAt(Recursion.Count - 1);
            return result;
        }

        static void Main(string[] args) {
            if (args.Count() < 3) {
                Console.WriteLine("usage: include.exe <input folder> <filter> <output file> [-r]");
                return;
            }
            else {
                InputFolderName = args[0];
                FileFilter = args[1];
                OutputFileName = args[2];
                if (args.Count() > 3)
                    if (args[3].ToLower() == "-r")
                        DoReferences = true;
            }

            if (!Directory.Exists(InputFolderName)) {
                Console.WriteLine(string.Format("input folder '{0}' not found.", InputFolderName));
                Console.WriteLine("usage: include.exe <input folder> <filter> <output file> [-r]");
                return;
            }

            try {
                if (File.Exists(OutputFileName)) {
                    Console.WriteLine("output file '" + OutputFileName + "' exists. press ENTER to overwrite");
                    // Any key other than Enter leaves the existing file untouched and exits.
                    if (Console.ReadKey().Key != ConsoleKey.Enter) return;

                    try {
                        File.Delete(OutputFileName);
                    }
                    catch {
                        Console.WriteLine("output file '" + OutputFileName + "' is in use.");
                        return;
                    }
                }
            }
            catch {
                Console.WriteLine("invalid output file '" + OutputFileName + "'.");
                return;
            }

            // Clearing Recursion gives each top-level file an empty stack, while Ban and
            // IncludeLines carry over between files.
            foreach (var file in Directory.EnumerateFiles(InputFolderName, FileFilter)) {
                Files.Add("#include \"" + file.Substring(file.LastIndexOf("\\") + 1) + "\"");
                Recursion.Clear();
                foreach (var include in ProcessFile(file)) {
                    // Only the first occurrence is kept, so a shared header appears once, at the
                    // point it is first needed.
                    if (!IncludeLines.Contains(include)) {
                        Console.WriteLine("   " + include);
                        IncludeLines.Add(include);
                    }
                }
            }

            // Layout: dependency includes, a blank line, the input files' includes, then each
            // optional section behind its own blank line.
            IncludeLines.Add("");
            IncludeLines.AddRange(Files);

            if (Missing.Count() > 0) {
                IncludeLines.Add("");
                IncludeLines.AddRange(Missing);
            }

            if (Circular.Count() > 0) {
                IncludeLines.Add("");
                IncludeLines.AddRange(Circular);
            }

            if (DoReferences) {
                IncludeLines.Add("");
                Includes.Sort();

                foreach (var include in Includes) {
                    IncludeLines.Add("// " + include + " referenced in:");
                    // For each sorted include name, its includers are listed in the order they
                    // were recorded.
                    foreach (var dstr in References.Where(s => s.Include == include)) IncludeLines.Add("//    " + dstr.Reference);
                }
            }

            Console.Write("Writing: " + OutputFileName);
            try {
                File.WriteAllLines(OutputFileName, IncludeLines);
                Console.WriteLine(" (" + IncludeLines.Count + " lines)");
            }
            catch {
                Console.WriteLine(" ... failed!");
                return;
            }
        }
    }
}
