/*
 * Serves the file-server folder list at GET api/Folders, read from environment configuration. The
 * logger and data context come in through dependency injection and are kept in fields.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;


namespace spfs.Controllers
{
    [ApiController]
    [Route( "api/[controller]" )]
    public class FoldersController : ControllerBase
    {
        private readonly ILogger<FoldersController> _logger;
        private readonly DataContext _data;


        public FoldersController( ILogger<FoldersController> logger, DataContext lookup )
        {
            _logger = logger;
            _data = lookup;
        }

        [HttpGet]
        public IActionResult Get()
        {
            // The list comes from EnvConfig, not from the database.
            return Ok( EnvConfig.GetFileServerFolders() );
        }
    }
}
