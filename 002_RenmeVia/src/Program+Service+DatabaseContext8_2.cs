using Swashbuckle.AspNetCore.SwaggerUI;

internal partial class Program
{
}
