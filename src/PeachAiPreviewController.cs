/*
 * Serves GET peach/ai/available, a discovery list of each concrete controller in the loaded
 * assemblies that carries PeachAi, with its name and the paths of its tools and mcp endpoints.
 * Paths come from the controller's own Route attribute when it has one, otherwise from its name.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Peach.Ai.Chat.Sdk.Attributes;
using Peach.Ai.Chat.Sdk.Tools;
using Peach.Ai.Chat.Sdk.Tools.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Peach.Ai.Chat.Sdk
{
    [Route("peach/ai")]
    public class PeachAiPreviewController : ControllerBase
    {
        [Route("available")]
        [HttpGet]
        public ActionResult Available()
        {
            // Only assemblies already loaded at call time are scanned; one loaded later shows up
            // on a later call.
            var loaded = AppDomain.CurrentDomain.GetAssemblies();
            var controllerTypes = new List<Type>();

            foreach (var loadedAssembly in loaded)
            {
                try
                {
                    // Abstract bases are filtered out, so only concrete host controllers are
                    // listed.
                    var peachAiControllers = loadedAssembly.GetTypes()
                                            .Where(type => typeof(ControllerBase).IsAssignableFrom(type) && !type.IsAbstract)
                                            .Where(x => x.GetCustomAttribute(typeof(PeachAiAttribute)) is not null);

                    // An assembly whose types cannot be loaded throws here and is skipped whole by
                    // the empty catch instead of failing the request.
                    controllerTypes.AddRange(peachAiControllers);
                }
                catch (Exception)
                {
                }
            }

            var listToSend = new List<object>();
            foreach (var cType in controllerTypes)
            {
                if (cType.GetCustomAttribute<RouteAttribute>() is null)
                {
                    var defaultTemplate = "/" + cType.Name.Replace("Controller", "");
                    listToSend.Add(new
                    {
                        Name    = cType.Name.Replace("Controller", ""),
                        Api     = defaultTemplate + "/tools",
                        Mcp     = defaultTemplate + "/mcp",
                    });
                }
                else
                {
                    RouteAttribute route = cType.GetCustomAttribute<RouteAttribute>();
                    // e.g. Route("api/[controller]/[action]") on WeatherController becomes
                    // "/api/Weather", so Api is "/api/Weather/tools".
                    var template = ("/" + route.Template.Replace("[controller]", cType.Name.Replace("Controller", ""))).Replace("/[action]", "");
                    listToSend.Add(new
                    {
                        Name    = cType.Name.Replace("Controller", ""),
                        Api     = template + "/tools",
                        Mcp     = template + "/mcp",
                    });
                }
            }

            return Ok(listToSend);
        }
    }
}
