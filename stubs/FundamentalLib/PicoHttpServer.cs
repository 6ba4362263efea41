// Stand-in for FundamentalLib, an outside library that no registry serves (see README).
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using FundamentalLib.Utilities;

namespace FundamentalLib
{
    /// <summary>
    /// A small HTTP server of GET handlers: a BytesWithContentType result is sent as its bytes,
    /// any other result as JSON; an unknown path gives 404 and a handler's exception 500.
    /// </summary>
    public static class PicoHttpServer
    {
        public class BytesWithContentType
        {
            public byte[] bytes;
            public string contentType;
        }

        static readonly ConcurrentDictionary<string, Func<object>> handlers = new();
        static readonly JsonSerializerOptions json = new() { IncludeFields = true };

        public static void AddGetHandler<T>(string path, Func<T> handler) => handlers[path] = () => handler();

        public static void Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://+:{port}/");
            listener.Start();
            new Thread(() => { while (true) { var c = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(c)); } })
            { IsBackground = true, Name = "PicoHttpServer" }.Start();
        }

        static void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            byte[] body = [];
            try
            {
                if (!handlers.TryGetValue(context.Request.Url!.AbsolutePath, out var handler))
                    response.StatusCode = 404;
                else
                {
                    var result = handler();
                    (response.ContentType, body) = result is BytesWithContentType b ? (b.contentType, b.bytes ?? [])
                        : ("application/json", JsonSerializer.SerializeToUtf8Bytes(result, json));
                }
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                body = Encoding.UTF8.GetBytes(e.FormatEx());
            }
            response.OutputStream.Write(body);
            response.Close();
        }
    }
}
