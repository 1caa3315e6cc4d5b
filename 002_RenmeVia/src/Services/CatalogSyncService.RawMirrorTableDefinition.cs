/*
 * Holds a table name with its column names and primary-key names; both lists start empty and can
 * be filled later, though the properties themselves cannot be reassigned.
 */
using MySqlConnector;
using System.Security.Cryptography;
using System.Text.Json;
using RenmeVia.Models;

namespace RenmeVia.Services;

public partial class CatalogSyncService
{
    private sealed class RawMirrorTableDefinition
    {
        public RawMirrorTableDefinition(string tableName)
        {
            TableName = tableName;
            Columns = new List<string>();
            PrimaryKeys = new List<string>();
        }

        public string TableName { get; }

        public List<string> Columns { get; }

        public List<string> PrimaryKeys { get; }
    }
}
