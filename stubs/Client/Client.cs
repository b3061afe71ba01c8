// Stand-in for the sync client, the host program that OxygenOpen hands its requests to; it is not part
// of this project. It listens on a free loopback port, publishes that port in %userprofile%/.welderix/.oreg
// for "current", for each app id given and for each app id already there, then prints each request line
// it reads and answers "ok".
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace Client
{
    class Program
    {
        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.1"), 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;

            String folderPath = Path.Combine(Environment.GetEnvironmentVariable("userprofile"), ".welderix");
            String otherInstancesFilePath = Path.Combine(folderPath, ".oreg");
            Directory.CreateDirectory(folderPath);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<String, Object> instances = File.Exists(otherInstancesFilePath) ?
                serializer.Deserialize<Dictionary<String, Object>>(File.ReadAllText(otherInstancesFilePath)) :
                new Dictionary<String, Object>();
            List<String> appIds = new List<String>(instances.Keys);
            appIds.Add("current");
            appIds.AddRange(args);
            foreach (String appId in appIds) {
                instances[appId] = new Dictionary<String, Object> { { "nonpersistent", port } };
            }
            File.WriteAllText(otherInstancesFilePath, serializer.Serialize(instances));

            while (true) {
                using (TcpClient client = listener.AcceptTcpClient()) {
                    NetworkStream stream = client.GetStream();
                    Console.WriteLine(new StreamReader(stream).ReadLine());
                    stream.Write(Encoding.UTF8.GetBytes("ok"), 0, 2);
                }
            }
        }
    }
}
