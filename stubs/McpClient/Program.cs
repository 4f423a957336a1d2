// Stand-in of the MCP server's side of the pipe: finds the newest live Revit session, sends one
// command line and prints the reply line. See README.md.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: McpClient.exe <command> [args as JSON object]"); return 2; }
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Revit2020Campus", "sessions");
        var marker = (Directory.Exists(folder) ? new DirectoryInfo(folder).GetFiles() : new FileInfo[0])
            .Where(f => Alive(f.Extension.TrimStart('.'))).OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        if (marker == null) { Console.Error.WriteLine("No live Revit session in " + folder); return 1; }
        string session = Path.GetFileNameWithoutExtension(marker.Name);
        var serializer = new JavaScriptSerializer();
        var commandArgs = args.Length > 1 ? serializer.Deserialize<Dictionary<string, object>>(args[1]) : new Dictionary<string, object>();
        commandArgs["session"] = session;
        long expires = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 15000;
        string line = serializer.Serialize(new Dictionary<string, object> { { "name", args[0] }, { "args", commandArgs }, { "expires", expires } });
        using (var pipe = new NamedPipeClientStream(".", "Revit2020Campus-" + session, PipeDirection.InOut))
        {
            pipe.Connect(5000);
            var bytes = Encoding.UTF8.GetBytes(line + "\n");
            pipe.Write(bytes, 0, bytes.Length); pipe.Flush();
            var reply = new MemoryStream(); int b;
            while ((b = pipe.ReadByte()) >= 0 && b != '\n') reply.WriteByte((byte)b);
            Console.WriteLine(Encoding.UTF8.GetString(reply.ToArray()));
        }
        return 0;
    }

    private static bool Alive(string pid)
    {
        int id;
        if (!int.TryParse(pid, out id)) return false;
        try { using (var p = Process.GetProcessById(id)) return !p.HasExited; } catch (ArgumentException) { return false; }
    }
}
