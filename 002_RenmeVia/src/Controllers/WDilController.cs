/*
 * Serves GET api/WDil by reading every row of the w_dil table over a newly opened MySQL connection
 * and returning them as a JSON list of WDil objects, one per row.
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
    public class WDilController : ControllerBase
    {
        [HttpGet]
        public async Task<ActionResult<List<WDil>>> GetAll()
        {
            var list = new List<WDil>();
            // The using declarations dispose the reader, command and connection when the method
            // returns, after the list is complete.
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            using var cmd = new MySqlCommand("SELECT Dil_Kod, Dil_Ad, Dil_En FROM w_dil", conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(new WDil
                {
                    Dil_Kod = reader.GetString("Dil_Kod"),
                    Dil_Ad = reader.GetString("Dil_Ad"),
                    Dil_En = reader.GetString("Dil_En")
                });
            }
            return Ok(list);
        }
    }
}
