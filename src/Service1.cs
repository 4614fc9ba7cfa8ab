/*
 * Exposes SOAP web methods that look up a protocol record and its list of movements in a Firebird
 * database, returning each result as compressed text. Each query method builds a connection string
 * with GetConexao, opens a connection, fills a DataTable through a parameterised command, and
 * closes the connection in a finally block. The rows then become a list of column-name-to-value
 * dictionaries, are serialised to JSON, and are packed by jZip into a Base64 string. The packed
 * form is the uncompressed byte length followed by GZip data, which is the layout jUnZip expects
 * when reversing it.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.Configuration;
using System.Text;
using System.Data;
using System.Web.Script.Serialization;
using System.IO;
using System.IO.Compression;
using FirebirdSql.Data.FirebirdClient;

namespace wsProtocolo
{
    /// <summary>
    /// Descrição resumida de Service1
    /// </summary>
    [WebService(Namespace = "http://ws.example/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Service1 : System.Web.Services.WebService
    {
               
        [WebMethod]
        public string versao()
        {
            // Fixed version string; it does not read configuration or the database.
            return "100";
        }

        [WebMethod]
        public string jProtocolo(string Empresa, string Protocolo, string Exercicio, string Chave)
        {

            string ConexaoFB = GetConexao();
            DataTable dt = new DataTable();
            FbConnection con = new FbConnection(ConexaoFB);
            con.Open();

            // The key filter is always appended, so a caller must supply the matching key.
            // COALESCE makes a database NULL compare equal to an empty key.
            string wh_protocolo = " AND COALESCE(P.CHAVE_WEB_PRT,'') = @Chave";
            // A null or blank key becomes "", which matches only records whose web key is NULL or
            // empty.
            if (Chave == null || Chave.Trim() == "")
            {
                Chave = "";
            }

            // The date is built as text with the day and month padded to two digits. For example,
            // day 5 and month 3 give "05/03/" followed by the year.
            string sql = "SELECT P.CODIGO_PRT, P.EXERCICIO_PRT, COALESCE(P.CHAVE_WEB_PRT,'') CHAVE_WEB_PRT, "+
                         "	     CAST(LPAD(EXTRACT(DAY FROM P.DATA_PRT), 2, '0') || '/' || " +
                         "	         LPAD(EXTRACT(MONTH FROM P.DATA_PRT), 2, '0') || '/' || " +
                         "             EXTRACT(YEAR FROM P.DATA_PRT) AS VARCHAR(10)) DATA_PRT,"+
                         "         COALESCE(P.HORA_PRT,'') HORA_PRT,"+
                         "         COALESCE(P.ASSUNTO_PRT,'') ASSUNTO_PRT,"+
                         "         COALESCE(P.INTERESSADO_PRT,'') INTERESSADO_PRT,"+
                         "         COALESCE(G.NOME_CNT,'') NOME_CNT,"+
                         "         COALESCE(G.CNPJ_CNT,'') CNPJ_CNT"+
                         "  FROM SE_PPROTOCOLO AS P LEFT JOIN GR_CONTRIBUINTES AS G "+
                         "     ON G.COD_CNT = P.INTERESSADO_PRT "+
                         "  WHERE P.COD_EMP_PRT = @Empresa"+
                         "    AND P.CODIGO_PRT = @Protocolo"+
                         "    AND P.EXERCICIO_PRT = @Exercicio"+
                         wh_protocolo;

            FbCommand cmd = new FbCommand(sql, con);
            cmd.Parameters.AddWithValue("@Empresa", Empresa);
            cmd.Parameters.AddWithValue("@Protocolo", Protocolo);
            cmd.Parameters.AddWithValue("@Exercicio", Exercicio);
            // wh_protocolo is set to a non-empty literal above, so @Chave is always bound. The SQL
            // always references that parameter.
            if (wh_protocolo != "")
            {
                cmd.Parameters.AddWithValue("@Chave", Chave);
            }
            FbDataAdapter da = new FbDataAdapter(cmd);
            // The finally block closes the connection even if Fill throws. The command is disposed
            // only on the success path.
            try
            {
                da.Fill(dt);
            }
            finally
            {
                da.Dispose();
                con.Close();
            }
            cmd.Dispose();

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            Dictionary<string, object> row;
            // Each row becomes a dictionary whose keys are the SELECT aliases, in column order. No
            // matching record gives an empty list, which serialises to "[]" before compression.
            foreach (DataRow dr in dt.Rows)
            {
                row = new Dictionary<string, object>();
                foreach (DataColumn col in dt.Columns)
                {
                    row.Add(col.ColumnName, dr[col]);
                }
                rows.Add(row);
            }
            dt.Dispose();

            return jZip(serializer.Serialize(rows));
        }

        [WebMethod]
        public string jTramites(string Empresa, string Protocolo, string Exercicio)
        {
            string ConexaoFB = GetConexao();
            DataTable dt = new DataTable();
            FbConnection con = new FbConnection(ConexaoFB);
            con.Open();

            // Sector descriptions are joined twice, once for the previous sector and once for the
            // current one. Both joins are restricted to the movement's own company, and a missing
            // sector yields an empty string. A missing receipt date also becomes an empty string
            // after the date is formatted.
            string sql = "SELECT T.ITEM_PTR, "+
                        "       CAST(LPAD(EXTRACT(DAY FROM T.DATA_PTR), 2, '0') || '/' || "+
                        "            LPAD(EXTRACT(MONTH FROM T.DATA_PTR), 2, '0') || '/' || "+
                        "             EXTRACT(YEAR FROM T.DATA_PTR) AS VARCHAR(10)) DATA_PTR, "+
                        "       COALESCE(CAST(LPAD(EXTRACT(DAY FROM T.DATA_REC_PTR), 2, '0') || '/' || "+
                        "                 LPAD(EXTRACT(MONTH FROM T.DATA_REC_PTR), 2, '0') || '/' || "+
                         "                    EXTRACT(YEAR FROM T.DATA_REC_PTR) AS VARCHAR(10)),'') DATA_REC_PTR, "+
                        "       COALESCE(A.DESCRICAO_SET,'') SETOR_ANT, "+
                        "       COALESCE(B.DESCRICAO_SET,'') SETOR_ATU, "+
                        "       COALESCE(T.PARECER_PTR,'') PARECER_PTR, "+
                        "       COALESCE(T.RELATOR_PTR,'') RELATOR_PTR, "+
                        "       COALESCE(T.DESCRICAO_PTR,'') DESCRICAO_PTR "+
                        "   FROM SE_PTRAMITE AS T "+
                        "     LEFT JOIN SE_SETOR AS A ON SETOR_ANT_PTR = A.COD_SET and A.COD_EMP_SET = COD_EMP_PTR "+
                        "     LEFT JOIN SE_SETOR AS B ON SETOR_ATU_PTR = B.COD_SET and B.COD_EMP_SET = COD_EMP_PTR "+
                        "  WHERE COD_EMP_PTR = @Empresa AND CODIGO_PTR = @Protocolo AND EXERCICIO_PTR = @Exercicio"+
                        "  ORDER BY T.ITEM_PTR DESC ";

            FbCommand cmd = new FbCommand(sql, con);
            cmd.Parameters.AddWithValue("@Empresa", Empresa);
            cmd.Parameters.AddWithValue("@Protocolo", Protocolo);
            cmd.Parameters.AddWithValue("@Exercicio", Exercicio);
            FbDataAdapter da = new FbDataAdapter(cmd);
            try
            {
                da.Fill(dt);
            }
            finally
            {
                da.Dispose();
                con.Close();
            }
            cmd.Dispose();

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            Dictionary<string, object> row;
            foreach (DataRow dr in dt.Rows)
            {
                row = new Dictionary<string, object>();
                foreach (DataColumn col in dt.Columns)
                {
                    row.Add(col.ColumnName, dr[col]);
                }
                rows.Add(row);
            }
            dt.Dispose();

            return jZip(serializer.Serialize(rows));
        }

        /// <summary>
        /// Returns Base64 of a 4-byte prefix holding the UTF-8 length of the uncompressed text,
        /// followed by the GZip bytes. For example, 1000 bytes of JSON that compress to 300 bytes
        /// give a 304-byte buffer before Base64 encoding.
        /// </summary>
        protected string jZip(string text)
        {
            byte[] input = Encoding.UTF8.GetBytes(text);
            MemoryStream memoryStream = new MemoryStream();

            // leaveOpen is true so the MemoryStream is still usable after the GZipStream is
            // disposed. Disposing the GZipStream is what writes the final compressed block, so the
            // stream is only read after the using block ends.
            using (GZipStream gzipStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
            {
                gzipStream.Write(input, 0, input.Length);
            }
            memoryStream.Position = 0;

            byte[] compressedData = new byte[memoryStream.Length];
            memoryStream.Read(compressedData, 0, compressedData.Length);

            byte[] gzBuffer = new byte[compressedData.Length + 4];
            System.Buffer.BlockCopy(compressedData, 0, gzBuffer, 4, compressedData.Length);
            // BitConverter writes the length in the machine's byte order, and jUnZip reads it back
            // with the same convention.
            System.Buffer.BlockCopy(BitConverter.GetBytes(input.Length), 0, gzBuffer, 0, 4);
            return Convert.ToBase64String(gzBuffer);
        }

        protected string jUnZip(string compressedText)
        {
            // Expects the layout produced by jZip. The first four bytes give the exact size of the
            // output buffer, and the rest is GZip data.
            byte[] gzBuffer = Convert.FromBase64String(compressedText);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                // Only the bytes after the length prefix are copied. The stream is then rewound so
                // decompression starts at the beginning.
                memoryStream.Write(gzBuffer, 4, gzBuffer.Length - 4);

                byte[] buffer = new byte[msgLength];

                memoryStream.Position = 0;
                using (GZipStream gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                {
                    int offset = 0;
                    int read;
                    // A single Read may return fewer bytes than requested, so the loop continues
                    // until the buffer is full or the stream ends. If the data ends early, the
                    // remaining buffer bytes stay zero.
                    while (offset < buffer.Length && (read = gzipStream.Read(buffer, offset, buffer.Length - offset)) > 0)
                    {
                        offset += read;
                    }
                }
                return Encoding.UTF8.GetString(buffer);
            }
        }

        protected string GetConexao()
        {
            // These are four app settings: server address, port, database path and user selector.
            string ConexaoIP = ConfigurationManager.AppSettings.Get("IP");
            string ConexaoPORTA = ConfigurationManager.AppSettings.Get("PORTA");
            string ConexaoBD = ConfigurationManager.AppSettings.Get("BANCO");
            string ConexaoUSER = ConfigurationManager.AppSettings.Get("USER");

            string Conexao_User = "SYSDBA";

            string Conexao_Senha = "<SENHA_SYSDBA>";
            // Only the exact value "SIA" selects the alternate account; any other value, including
            // a missing one, keeps SYSDBA.
            if (ConexaoUSER == "SIA")
            {
                Conexao_User = "FSCSIA";
                Conexao_Senha = "<SENHA_FSCSIA>";
            }
            
            FbConnectionStringBuilder cb = new FbConnectionStringBuilder();
            cb.DataSource = ConexaoIP;
            // int.Parse throws if the PORTA setting is missing or not numeric, so every web method
            // fails before it opens a connection.
            cb.Port = int.Parse(ConexaoPORTA);
            cb.Database = ConexaoBD;
            cb.UserID = Conexao_User;
            cb.Password = Conexao_Senha;
            cb.Dialect = 3;

            cb.ConnectionLifeTime = 1;
            cb.ConnectionTimeout = 12;
            cb.MaxPoolSize = 100;
            // With pooling off, each Open creates a new physical connection and each Close ends
            // it, so the pool size and lifetime settings above have no effect on reuse.
            cb.Pooling = false;
            
            return (cb.ToString());

        }


    }
}
