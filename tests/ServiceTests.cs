// Calls the running service (./start) over SOAP 1.1, as the office's web site does,
// on the rows of tests/data.sql.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace wsProtocolo.Tests
{
    /// <summary>
    /// Each test calls the running service over HTTP and checks its results against the rows loaded
    /// from tests/data.sql.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// A single static client is shared by every test, so all requests reuse it rather than
        /// opening one per call.
        /// </summary>
        static readonly HttpClient Http = new HttpClient();
        static readonly string Url = "http://127.0.0.1:8080/Service1.asmx";
        /// <summary>
        /// The same namespace qualifies the operation element, each argument element and the result
        /// element looked up in the reply.
        /// </summary>
        static readonly XNamespace Ns = "http://ws.example/";

        /// <summary>
        /// Builds a SOAP 1.1 envelope whose body holds one element named after the operation, with
        /// one child element per argument in the order given.
        /// </summary>
        static async Task<string> Call(string operation, params (string Name, string Value)[] args)
        {
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            var call = new XElement(Ns + operation);
            foreach (var (name, value) in args)
                call.Add(new XElement(Ns + name, value));
            var envelope = new XDocument(new XElement(soap + "Envelope", new XElement(soap + "Body", call)));
            var request = new HttpRequestMessage(HttpMethod.Post, Url)
            {
                Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml")
            };
            // The SOAPAction value is the namespace plus the operation name, wrapped in literal
            // double quotes.
            request.Headers.Add("SOAPAction", $"\"http://ws.example/{operation}\"");
            var response = await Http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            // The response body is passed as the failure message, so a SOAP fault or error page
            // appears in the test output.
            Assert.True(response.IsSuccessStatusCode, body);
            // Single() fails the call unless exactly one element named operation plus "Result"
            // (e.g. jProtocoloResult) is in the reply; its text is returned.
            return XDocument.Parse(body).Descendants(Ns + operation + "Result").Single().Value;
        }

        // base64 of a 4-byte little-endian length, then the gzip of the UTF-8 JSON.
        static JsonElement Unzip(string result)
        {
            byte[] buffer = Convert.FromBase64String(result);
            // The stream starts at offset 4, so the length prefix is skipped and only the gzip
            // data is decompressed.
            using var gzip = new GZipStream(new MemoryStream(buffer, 4, buffer.Length - 4), CompressionMode.Decompress);
            using var json = new MemoryStream();
            gzip.CopyTo(json);
            // The prefix must equal the decompressed byte count: a prefix of 120 with 118 bytes of
            // JSON fails here.
            Assert.Equal(BitConverter.ToInt32(buffer, 0), (int)json.Length);
            return JsonDocument.Parse(json.ToArray()).RootElement;
        }

        /// <summary>
        /// Empresa and Exercicio are fixed at 1 and 2026, so only the protocol number and key vary
        /// between tests.
        /// </summary>
        static Task<string> Protocolo(string protocolo, string chave) =>
            Call("jProtocolo", ("Empresa", "1"), ("Protocolo", protocolo), ("Exercicio", "2026"), ("Chave", chave));

        [Fact]
        public async Task Versao_is_100()
        {
            // With no arguments the operation element is sent empty.
            Assert.Equal("100", await Call("versao"));
        }

        [Fact]
        public async Task JProtocolo_returns_the_protocol_with_its_contribuinte_only_for_its_chave()
        {
            var rows = Unzip(await Protocolo("10", "K7Q2"));
            var row = Assert.Single(rows.EnumerateArray());
            Assert.Equal(10, row.GetProperty("CODIGO_PRT").GetInt32());
            Assert.Equal("05/03/2026", row.GetProperty("DATA_PRT").GetString());
            Assert.Equal("Certidão negativa de débitos", row.GetProperty("ASSUNTO_PRT").GetString());
            Assert.Equal("José da Conceição Ltda", row.GetProperty("NOME_CNT").GetString());
            Assert.Equal("12.345.678/0001-90", row.GetProperty("CNPJ_CNT").GetString());

            // A wrong key gives an empty JSON array, not a fault.
            Assert.Equal(0, Unzip(await Protocolo("10", "WRONG")).GetArrayLength());
        }

        [Fact]
        public async Task JProtocolo_with_blank_chave_opens_only_a_protocol_without_key_and_gives_empty_strings_for_missing_values()
        {
            // A single space does not open protocol 10, which has a key.
            Assert.Equal(0, Unzip(await Protocolo("10", " ")).GetArrayLength());

            var row = Assert.Single(Unzip(await Protocolo("11", "")).EnumerateArray());
            Assert.Equal("20/11/2026", row.GetProperty("DATA_PRT").GetString());
            // Missing values come back as empty strings, not as null or absent properties.
            foreach (var column in new[] { "CHAVE_WEB_PRT", "HORA_PRT", "ASSUNTO_PRT", "NOME_CNT", "CNPJ_CNT" })
                Assert.Equal("", row.GetProperty(column).GetString());
        }

        [Fact]
        public async Task JTramites_lists_the_steps_newest_first_with_the_sectors_of_the_same_empresa()
        {
            var rows = Unzip(await Call("jTramites", ("Empresa", "1"), ("Protocolo", "10"), ("Exercicio", "2026")));
            Assert.Equal(2, rows.GetArrayLength());
            // Newest first: rows[0] has ITEM_PTR 2 and rows[1] has ITEM_PTR 1.
            var newest = rows[0];
            Assert.Equal(2, newest.GetProperty("ITEM_PTR").GetInt32());
            Assert.Equal("01/04/2026", newest.GetProperty("DATA_PTR").GetString());
            Assert.Equal("", newest.GetProperty("DATA_REC_PTR").GetString());
            Assert.Equal("Fiscalização", newest.GetProperty("SETOR_ANT").GetString());
            Assert.Equal("Protocolo Geral", newest.GetProperty("SETOR_ATU").GetString());
            Assert.Equal(1, rows[1].GetProperty("ITEM_PTR").GetInt32());
            Assert.Equal("06/03/2026", rows[1].GetProperty("DATA_REC_PTR").GetString());
        }
    }
}
