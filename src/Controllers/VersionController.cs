using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace spfs.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class VersionController : ControllerBase
    {
        private readonly ILogger<FoldersController> _logger;

        public VersionController(ILogger<FoldersController> logger)
        {
            _logger = logger;
        }

        [HttpGet]
        public IActionResult Get()
        {
            // Fixed version string reported to clients; it is not read from the assembly.
            return Ok("1.1.1.0");
        }
    }
}
