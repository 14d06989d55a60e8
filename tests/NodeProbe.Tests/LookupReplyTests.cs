/*
 * Feeds hand-written lookup replies and raw HTTP responses to Metadata and to the proxy transport
 * readers. ApplyIpQuery and ApplyIpWho fill a ProbeResult only when the reply answers the queried
 * address, and throw ProbeFailure otherwise. ReadHeaders parses the status line and headers from a
 * stream, and ReadBody then reads the body they describe, refusing malformed or oversized replies.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace NodeProbe.Tests
{
    public class LookupReplyTests
    {
        private static Dictionary<string, object> Json(string text)
        {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text);
        }

        /// <summary>
        /// is_datacenter true wins over is_mobile, and a string "false" is not a boolean, so the
        /// type stays undetermined.
        /// </summary>
        [Theory]
        [InlineData("{\"is_datacenter\":true,\"is_mobile\":true}", "来源标记：机房 / 托管")]
        [InlineData("{\"is_datacenter\":false,\"is_mobile\":true}", "来源标记：移动网络")]
        [InlineData("{\"is_datacenter\":false}", "未标记机房；住宅未确认")]
        [InlineData("{\"is_datacenter\":\"false\"}", "无法确定住宅 / 机房")]
        public void IpQueryRiskFlagsDecideTheNetworkType(string risk, string networkType)
        {
            var result = new ProbeResult();
            // The reply writes the address as 2001:db8:0::1 while the query used 2001:db8::1. The
            // reply is accepted as the same address, so the match is on the address, not the text.
            Metadata.ApplyIpQuery(result, Json("{\"ip\":\"2001:db8:0::1\",\"location\":{\"country\":\"Japan\"},\"isp\":{\"asn\":\"AS64502\"},\"risk\":" + risk + "}"), "2001:db8::1");
            Assert.Equal(networkType, result.NetworkType);
            Assert.Equal("Japan", result.Country);
            Assert.Equal("AS64502", result.Asn);
        }

        [Fact]
        public void LookupRepliesAreRefusedUnlessTheyAnswerTheQueriedIp()
        {
            // Refused in turn: a reply for another address, a reply with the address but no other
            // fields, ipwho.is reporting success false, and ipwho.is with no success flag.
            Assert.Throws<ProbeFailure>(() => Metadata.ApplyIpQuery(new ProbeResult(), Json("{\"ip\":\"5.6.7.8\",\"location\":{\"country\":\"Japan\"}}"), "5.6.7.9"));
            Assert.Throws<ProbeFailure>(() => Metadata.ApplyIpQuery(new ProbeResult(), Json("{\"ip\":\"5.6.7.9\"}"), "5.6.7.9"));
            Assert.Throws<ProbeFailure>(() => Metadata.ApplyIpWho(new ProbeResult(), Json("{\"success\":false,\"ip\":\"5.6.7.9\"}"), "5.6.7.9"));
            Assert.Throws<ProbeFailure>(() => Metadata.ApplyIpWho(new ProbeResult(), Json("{\"ip\":\"5.6.7.9\"}"), "5.6.7.9"));

            var result = new ProbeResult();
            // The numeric ASN 64503 becomes the string AS64503.
            Metadata.ApplyIpWho(result, Json("{\"success\":true,\"ip\":\"5.6.7.9\",\"city\":\"Toronto\",\"connection\":{\"asn\":64503}}"), "5.6.7.9");
            Assert.Equal("AS64503", result.Asn);
            Assert.Equal("Toronto", result.City);
        }

        private static string Body(string reply)
        {
            var stream = new MemoryStream(Encoding.ASCII.GetBytes(reply));
            int status;
            // ReadHeaders consumes the stream up to the blank line, leaving it positioned at the
            // body for ReadBody.
            var headers = ProxyTransport.ReadHeaders(stream, out status);
            Assert.Equal(200, status);
            return Encoding.ASCII.GetString(HttpOverProxy.ReadBody(stream, headers));
        }

        [Fact]
        public void BodiesAreReadChunkedByLengthOrToClose()
        {
            // Chunked encoding wins over Content-Length: the ;x=1 chunk extension is ignored and
            // the trailer is consumed. With only a length, reading stops after 3 bytes; with
            // neither header, it reads to the end of the stream.
            Assert.Equal("hello world", Body("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\nContent-Length: 3\r\n\r\n5;x=1\r\nhello\r\n6\r\n world\r\n0\r\nTrailer: t\r\n\r\n"));
            Assert.Equal("abc", Body("HTTP/1.1 200 OK\r\ncontent-length: 3\r\n\r\nabcdef"));
            Assert.Equal("to close", Body("HTTP/1.0 200 OK\r\n\r\nto close"));
        }

        /// <summary>
        /// Refused in order: bare LF line ends, a status line that is not HTTP, a length of 262145
        /// (one over 262144), duplicate chunked headers, a chunk size of 0x40001 (also 262145), and
        /// a body shorter than its stated length.
        /// </summary>
        [Theory]
        [InlineData("HTTP/1.1 200 OK\nContent-Length: 0\n\n")]
        [InlineData("SSH-2.0 200\r\n\r\n")]
        [InlineData("HTTP/1.1 200 OK\r\nContent-Length: 262145\r\n\r\n")]
        [InlineData("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\nTransfer-Encoding: chunked\r\n\r\n0\r\n\r\n")]
        [InlineData("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n40001\r\n")]
        [InlineData("HTTP/1.1 200 OK\r\nContent-Length: 10\r\n\r\nshort")]
        public void MalformedOrOversizedRepliesAreRefused(string reply)
        {
            Assert.Throws<ProbeFailure>(() => Body(reply));
        }
    }
}
