/*
 * Exposes read-only lookups over the injected DataContext as HTTP actions, and each action answers
 * 200 with its result or 404 otherwise. Both GetFiles overloads go through the private files
 * helper. It asks the context for IMDb ids, wraps each id in a TheFile, and keeps only what
 * LocalPath resolves. The other actions filter the Files or FileEntries sets directly, or return
 * index data from context helper methods.
 */
using bosxixi.Toolkit;
using bosxixi.ScorpioPlayer.Core;

using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

using MoviesFinder;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace spfs.Controllers
{
    [Route( "api/[controller]/[action]" )]
    [ApiController]
    public class FinderController : ControllerBase
    {
        private readonly DataContext lookup;

        public FinderController( DataContext lookupContext )
        {
            lookup = lookupContext;
        }
        [HttpGet]
        public async Task<IActionResult> GetFiles( string? id, int? s, int? e )
        {
            // The GET form looks up by a single id with optional s and e bounds, and passes an
            // empty id array.
            var list = await files(  id, new string[0],s,e);
            if ( !list.IsNullOrCountEqualsZero() )
            {
                return Ok( list );
            }
            return NotFound();
        }
        [HttpPost]
        public async Task<IActionResult> GetFiles( [FromBody] string[] body )
        {
            // The POST form looks up by the id array from the request body, with an empty single
            // id and no bounds.
            var list = await files( "", body, null, null );
            if ( !list.IsNullOrCountEqualsZero() )
            {
                return Ok( list );
            }
            return NotFound();
        }
        [HttpGet]
        public async Task<IActionResult> GetFilesRequiredVerify()
        {
            // RequiredVerify is compared to true, so rows where it is null are left out.
            var list = await lookup.Files.Where( c => c.RequiredVerify == true ).ToListAsync();
            if ( !list.IsNullOrCountEqualsZero() )
            {
                return Ok( list );
            }
            return NotFound();
        }
        [HttpGet]
        public async Task<IActionResult> GetFilesNewlyAdded()
        {
            // Here a null RequiredVerify counts as not needing verification. Only the 200 most
            // recently created matching rows are returned.
            var list = await lookup.Files.Where( c => c.IMDbID != null && (c.RequiredVerify == false || c.RequiredVerify == null)).OrderByDescending(c=>c.RecordCreated).Take(200).ToListAsync();
            if ( !list.IsNullOrCountEqualsZero() )
            {
                return Ok( list );
            }
            return NotFound();
        }
        [HttpGet]
        public async Task<IActionResult> GetFilesDurationEmpty()
        {
            // Picks files that have an IMDb id but no stored duration.
            var list = await lookup.Files.Where( c => c.IMDbID != null && c.DurationSeconds == null ).ToListAsync();
            if ( !list.IsNullOrCountEqualsZero() )
            {
                return Ok( list );
            }
            return NotFound();
        }

        [HttpGet]
        public IActionResult NewHighSpeed()
        {
            // Only active entries from a file server and a linked file count, newest first; the
            // ids are joined as one comma-separated string after duplicates are removed.
            var IMDbIDs = lookup.FileEntries.Include(c => c.TheFile).Where( c => c.TheFile != null ).Where( c => c.AccessSource.ContentSource == ContentSource.FileServer && c.IsActive ).OrderByDescending( c => c.RecordCreated ).Select( c => c.TheFile.IMDbID ).ToArray();
            // ToArray has already run the query, so this checks the ids before duplicates are
            // removed.
            if ( IMDbIDs.Any() )
            {
                return Ok(string.Join(",",IMDbIDs.Distinct().ToArray()));
            }
            return NotFound();
        }
        [HttpGet]
        public async Task<IActionResult> TVShows()
        {
            var items = await lookup.GetTVShowIndexIncludeImdbIDsAsync();
            if ( items.Any() )
            {
                return Ok( items );
            }
            return NotFound();

        }
        [HttpGet]
        public async Task<IActionResult> LowSpeed()
        {
            var IMDbIDs = await lookup.GetSimpleIMDbIDsAsync();
            if ( IMDbIDs.Any() )
            {
                return Ok( IMDbIDs );
            }
            return NotFound();
        }

        /// <summary>
        /// Returns null when the context returns null, and otherwise returns a list that may be
        /// empty.
        /// </summary>
        private async Task<List<TheFile>> files( string id, string[] ids, int? s, int? e )
        {
            var list = await lookup.GetFiles( id, ids, s, e );
            if ( list.IsNull() )
            {
                return null;
            }

            var items = new List<TheFile>();
            // Each id becomes a bare TheFile with only IMDbID set, and the value LocalPath returns
            // is what gets added. For example, if only one of two ids resolves to a local file,
            // the result holds one item.
            foreach ( var item in list.Select( c => new TheFile() { IMDbID = c } ) )
            {
                var localFile = item.LocalPath();
                if ( localFile != null )
                {
                    items.Add( localFile );
                }
            }
            return items;
        }
    }
}
