// Stand-in for the web server of Infiniti's Produce site: one GET request to a page, its response kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace Intelledox.Produce
{
    public class ProduceRequest : HttpWorkerRequest
    {
        private readonly string page;
        private readonly string query;

        public ProduceRequest(string page, string query)
        {
            this.page = page;
            this.query = query;
        }

        public int Status { get; private set; } = 200;
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public MemoryStream Body { get; } = new MemoryStream();

        public override string GetUriPath() => "/Produce/" + page;
        public override string GetQueryString() => query;
        public override string GetRawUrl() => GetUriPath() + "?" + query;
        public override string GetHttpVerbName() => "GET";
        public override string GetHttpVersion() => "HTTP/1.0";
        public override string GetRemoteAddress() => "127.0.0.1";
        public override int GetRemotePort() => 0;
        public override string GetLocalAddress() => "127.0.0.1";
        public override int GetLocalPort() => 80;
        public override void SendStatus(int statusCode, string statusDescription) => Status = statusCode;
        public override void SendKnownResponseHeader(int index, string value) => Headers[GetKnownResponseHeaderName(index)] = value;
        public override void SendUnknownResponseHeader(string name, string value) => Headers[name] = value;
        public override void SendResponseFromMemory(byte[] data, int length) => Body.Write(data, 0, length);
        /// <summary>
        /// In this stub, sending a response from a file throws NotSupportedException, whereas a web
        /// server would write the file's bytes into the response. Only output sent from memory
        /// reaches Body.
        /// </summary>
        public override void SendResponseFromFile(string filename, long offset, long length) => throw new NotSupportedException();
        public override void SendResponseFromFile(IntPtr handle, long offset, long length) => throw new NotSupportedException();
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() { }
    }
}
