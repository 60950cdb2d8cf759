/*
 * Renders the error view with an identifier of the failing request that the page can show.
 */
using System.Diagnostics;
using AspDotNetWebServer2.Models;
using Microsoft.AspNetCore.Mvc;

namespace AspDotNetWebServer2.Controllers
{
    public class HomeController : Controller
    {
        /// <summary>
        /// The page UseExceptionHandler shows for an unhandled error.
        /// </summary>
        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error()
        {
            // Uses the current diagnostic Activity's id, or ASP.NET Core's per-request trace
            // identifier when no Activity is current.
            return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
        }
    }
}
