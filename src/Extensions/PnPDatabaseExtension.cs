using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using System;
using System.Collections.Specialized;
using System.Linq;
using log4net;

namespace FenroNor.AcPlant.Extensions
{
    public static class PnPDatabaseExtension
    {
        // Obtém um logger para esta classe
        private static ILog Log => FenroNor.PlantToolLogger.LogHelper.Log();

        /// <summary>
        /// Returns null when no row has this id. If the PET_GUID column exists and holds null,
        /// DBNull or blank text, this also writes the row GUID into it.
        /// </summary>
        public static string GetRowGuid(this PnPDatabase db, int rowId)
        {
            // Cria o seletor para obter a linha com os dado enviados
            var row = db.GetRow(rowId, new System.Collections.Specialized.StringCollection() { "PnPGuid" });
            if (row != null)
            {
                // obtém o indentificador da linha
                var guid = row.RowGuid.ToString();

                // Preenche PET_GUID com o identificador da linha quando estiver vazio
                if (row.Table.Columns.Contains("PET_GUID"))
                {
                    var obj = row["PET_GUID"];                    
                    if (obj == null || obj == DBNull.Value || string.IsNullOrWhiteSpace(obj.ToString()))
                        row.SetPropertyValue("PET_GUID", guid);
                }

                // Retorna o identificador
                return guid;
            }

            return null;
        }

        /// <summary>
        /// Returns -1 when no row matches. rowGuid must parse as a Guid, otherwise building the
        /// command throws before any query runs.
        /// </summary>
        public static long GetRowId(this PnPDatabase pnpDatabase, string rowGuid)
        {
            // ID padrão para retorno quando nao localiza linhas
            long rowID = -1;

            // Cria o comando para localizar a linha
            PnPDbSelectCommand cmd = CreateSelectCommand(pnpDatabase, rowGuid);

            // Executa o comando e obtém o DataReader
            System.Data.IDataReader reader = cmd.Execute();
            // The finally block also closes the reader on the early return.
            try
            {
                // The first row whose id is not -1 wins, and any later matches are ignored.
                while (reader.Read())
                {
                    // Lê o ID
                    rowID = reader.GetInt64(0);
                    // se não retornou -1, retorna o ID localizado
                    if (rowID != -1)
                        return rowID;
                }
            }
            finally
            {
                // Fecha o reader
                reader.Close();
            }
            // retorna o ID encontrado (deve retornar -1 neste fluxo)
            return rowID;
        }

        /// <summary>
        /// Creates the command to find the rows.
        /// </summary>
        /// <returns>The select command.</returns>
        private static PnPDbSelectCommand CreateSelectCommand(PnPDatabase pnpDatabase, string rowGuid)
        {
            // Cria o filtro, entidade e colunas usadas no seletor
            string filter = "PnPGuid=:PnPGuid";
            // PnPID must stay the first column, since GetRowId reads it with GetInt64(0).
            StringCollection cols = new StringCollection() { "PnPID", "PnPGuid" };

            // Cria o comando de seleção
            var result = pnpDatabase.DBEngine.CreateSelectCommand("PnPBase", filter, cols, false, null);

            // Prepara o comando, adicionando os parâmetros com tipo inferido através do objeto fornecido
            result.Prepare();

            result.AddParameter("PnPGuid", Type.GetType("System.Guid"), -1);

            // Atribui os parâmetros enviomdos aos parâmetros do seleor
            result.SetParameterValue("PnPGuid", Guid.Parse(rowGuid));
            return result;
        }
    }
}
