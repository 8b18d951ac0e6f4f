// 替身：IP检测接口（ip.lookup-host.example、ip1.lookup-host.example 的 /IP/Get.aspx），本机无法访问真实服务器。
// 在参数给出的地址和端口（默认 127.0.0.1 80）上监听，对每个 GET /IP/Get.aspx 以其所见连接的对端地址作答，
// 格式与 IPCheckHelper.CheckWithFallback 所解析的相同：([IPEncryptor.Encrypt(地址)])。
using IPChecker;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

TcpListener listener = new TcpListener(IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1"), args.Length > 1 ? int.Parse(args[1]) : 80);
listener.Start();
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    _ = Task.Run(() => Answer(client));
}

static void Answer(TcpClient client)
{
    try
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }

            string status = "404 Not Found", body = "";
            if (requestLine.Length > 1 && requestLine[0] == "GET" && requestLine[1].Split('?')[0].Equals("/IP/Get.aspx", StringComparison.OrdinalIgnoreCase))
            {
                status = "200 OK";
                body = "([" + IPEncryptor.Encrypt(((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString()) + "])";
            }
            byte[] content = Encoding.UTF8.GetBytes(body);
            stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n"));
            stream.Write(content);
        }
    }
    catch (IOException)
    {
        // 连接中断，忽略。
    }
}
