/*
 * Shows and saves the server's network settings, which NetworkConfiguration loads from and saves
 * to both the network and the server config files. Save cleans the posted model, revalidates it
 * and then applies NetworkConfiguration.Validate before writing. RenderPort returns a prefilled
 * row for a TCP, SSL or UDT port, chosen by a type string, for the page to insert into the
 * matching list.
 */
using System;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WebAdmin.Configuration.Controllers.Network;
using WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Controllers
{
    [AreaAttribute("Configuration")]
    [Authorize]
    public class NetworkController : Controller
    {
        public IActionResult Index()
        {
            var netConfigModel = NetworkConfiguration.Load(
                ConfigurationFiles.GetNetworkConfFilePath(),
                ConfigurationFiles.GetServerConfFilePath());
            return View(netConfigModel);
        }

        /// <summary>
        /// GetPortPropertyName and BuildPortPartialView take the same three type strings; an
        /// unknown type gives an empty property name and a 404 response carrying the type.
        /// </summary>
        public IActionResult RenderPort(string type, int id)
        {
            ViewData["id"] = id;
            ViewData["propertyName"] = GetPortPropertyName(type);
            return BuildPortPartialView(type);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Save(NetworkConfigurationModel model)
        {
            // The model is cleaned and then validated again, so the validation state matches
            // the rows that remain.
            NetworkConfiguration.CleanModel(model);
            ModelState.Clear();
            TryValidateModel(model);

            if (!ModelState.IsValid)
                return View("Index", model);

            // This second check runs only after model validation passes; its single message is
            // shown as a model-level error.
            if (!NetworkConfiguration.Validate(model, out var message))
            {
                ModelState.AddModelError("", message);
                return View("Index", model);
            }

            NetworkConfiguration.Save(
                model,
                ConfigurationFiles.GetNetworkConfFilePath(),
                ConfigurationFiles.GetServerConfFilePath());
            // Redirecting after the write means a browser refresh repeats the GET, not the save.
            return this.RedirectToAction("Index", new { });
        }

        static string GetPortPropertyName(string type)
        {
            switch (type)
            {
                case "tcp-port":
                    return nameof(NetworkConfigurationModel.TcpPorts);
                case "ssl-port":
                    return nameof(NetworkConfigurationModel.SslPorts);
                case "udt-port":
                    return nameof(NetworkConfigurationModel.UdtPorts);
            }

            return string.Empty;
        }

        IActionResult BuildPortPartialView(string type)
        {
            // New TCP and UDT rows start at port 8087 bound to any; new SSL rows start at 8088
            // with preset certificate file name and password text for the user to edit.
            switch (type)
            {
                case "tcp-port":
                    return PartialView("_TcpPortPartial", new Port
                    {
                        PortNumber = 8087,
                        BindTo = "any"
                    });
                case "ssl-port":
                    return PartialView("_SslPortPartial", new SslPort
                    {
                        PortNumber = 8088,
                        PfxCertificate = "ssl-certificate.pfx",
                        PfxPassword = "<pfx-password>",
                        BindTo = "any"
                    });
                case "udt-port":
                    return PartialView("_UdtPortPartial", new Port
                    {
                        PortNumber = 8087,
                        BindTo = "any"
                    });
            }
            return NotFound(type);
        }
    }
}
