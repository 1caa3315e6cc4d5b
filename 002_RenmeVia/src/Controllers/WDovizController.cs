/*
 * Serves GET api/WDoviz by reading the Doviz and Doviz_Simge columns of every w_doviz row over a
 * newly opened MySQL connection and returning them as a JSON list.
 */
using Microsoft.AspNetCore.Mvc;
using RenmeVia.Data;
using RenmeVia.Models;
using MySqlConnector;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenmeVia.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class WDovizController : ControllerBase
    {
        [HttpGet]
        public async Task<ActionResult<List<WDoviz>>> GetAll()
        {
            var list = new List<WDoviz>();
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            using var cmd = new MySqlCommand("SELECT Doviz, Doviz_Simge FROM w_doviz", conn);
            using var reader = await cmd.ExecuteReaderAsync();
            // Rows are added in the order the database returns them; the query has no ORDER BY, so
            // that order isn't fixed.
            while (await reader.ReadAsync())
            {
                list.Add(new WDoviz
                {
                    Doviz = reader.GetString("Doviz"),
                    Doviz_Simge = reader.GetString("Doviz_Simge")
                });
            }
            // An empty table still gives status 200 with an empty list.
            return Ok(list);
        }
    }
}
