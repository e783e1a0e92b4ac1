/*
 * Returns plain text "Alive! " followed by the server's local time, as a liveness check.
 */
using System;

using Microsoft.AspNetCore.Mvc;

namespace WebAdmin.Controllers
{
    public class PingController : Controller
    {
        public string Index()
        {
            return "Alive! " + DateTime.Now.ToString();
        }
    }
}
