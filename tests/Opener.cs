using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// Runs the built OxygenOpen.exe under mono, as the desktop does, with a fresh temp folder as its userprofile
// and registry, and plays the running client: a loopback listener that reads each message and answers it.
sealed class Opener : IDisposable
{
    static readonly string Top = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    public readonly string Folder = Directory.CreateTempSubdirectory("oxygenopen").FullName;
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    readonly ConcurrentQueue<string> messages = new ConcurrentQueue<string>();

    public Opener()
    {
        listener.Start();
        // A thread of its own, so that a busy thread pool never leaves the program waiting for the reply.
        Task.Factory.StartNew(() => {
            while (true) {
                using TcpClient client = listener.AcceptTcpClient();
                NetworkStream stream = client.GetStream();
                List<byte> message = new List<byte>();
                int b;
                while ((b = stream.ReadByte()) >= 0) {
                    message.Add((byte)b);
                    if (b == '\n') {
                        break;
                    }
                }
                messages.Enqueue(Encoding.UTF8.GetString(message.ToArray()));
                stream.Write(Encoding.UTF8.GetBytes("ok"));
            }
        }, TaskCreationOptions.LongRunning);
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    // Publishes the listener's port in .oreg for each app id.
    public void Register(params string[] appIds)
    {
        var entries = new List<string>();
        foreach (string appId in appIds) {
            entries.Add($"\"{appId}\":{{\"nonpersistent\":{Port}}}");
        }
        Write(".welderix/.oreg", "{" + string.Join(",", entries) + "}");
    }

    public string Write(string path, string content = "")
    {
        path = Path.Combine(Folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return path;
    }

    // Writes the registry key with an InstallationPath that holds the client's file, a script that leaves a
    // mark when it runs, and returns the mark's path.
    public string Install(string key, string fileName)
    {
        key = key.Replace('\\', '/').ToLowerInvariant();
        string client = Write(Path.Combine("installed", key, fileName), "#!/bin/sh\ntouch \"$0.ran\"\n");
        File.SetUnixFileMode(client, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Write(Path.Combine("registry/LocalMachine", key, "values.xml"),
            $"<values><value name=\"InstallationPath\" type=\"string\">{Path.GetDirectoryName(client)}</value></values>");
        return client + ".ran";
    }

    // Runs the program on one argument and returns the messages the client got, each with its newline.
    public string[] Open(string arg)
    {
        messages.Clear();
        var start = new ProcessStartInfo("mono", new[] { Path.Combine(Top, "src/bin/Debug/net48/OxygenOpen.exe"), arg });
        start.Environment["userprofile"] = Folder;
        start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
        start.Environment["LD_PRELOAD"] = Path.Combine(Top, "stubs/libkernel32.so");
        using Process process = Process.Start(start);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return messages.ToArray();
    }

    public void Dispose()
    {
        listener.Stop();
        Directory.Delete(Folder, true);
    }
}
