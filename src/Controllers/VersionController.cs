/*
 * Returns a fixed version string on GET; TaskController calls the same route path on its host and
 * treats an empty reply as unreachable.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace spfs.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class VersionController : ControllerBase
    {
        private readonly ILogger<VersionController> _logger;

        public VersionController(ILogger<VersionController> logger)
        {
            _logger = logger;
        }

        [HttpGet]
        public IActionResult Get()
        {
            return Ok("1.1.1.0");
        }
    }
}
