/*
 * Receives change notifications from the asset system. The endpoint allows anonymous access but
 * passes through the integration filter. The body is deserialized and OK is returned at once,
 * while a background task cleans up deleted assets and raises the webhook event. Ping gives a
 * reachability check without that filter.
 */
using Brivenia.Optimizely.Attributes.Internal;
using Brivenia.Optimizely.Helpers.Internal;
using Brivenia.Optimizely.Models.Internal.BriveniaWebhook;
using EPiServer;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using static Brivenia.Optimizely.Constants.GlobalConstants;

namespace Brivenia.Optimizely.Controllers
{
    public class BriveniaWebhookController : Controller
    {
        private Injected<IBriveniaClient> BriveniaClient { get; set; }

        [HttpPost]
        [AllowAnonymous]
        [BriveniaIntegrationAuthorizedFilter]
        public IActionResult Update()
        {
            UpdateNotification body;
            using (var rd = new StreamReader(Request.Body, Encoding.UTF8))
            {
                var req = rd.ReadToEndAsync().Result;
                body = JsonSerializer.Deserialize<UpdateNotification>(req);
            }

            // A body that deserializes to null, such as the JSON literal null, gets 404.
            if (body == null)
            {
                return NotFound();
            }

            //Raise event
            Task.Run(() =>
            {
                // Runs on a background task, so the response and the log line below do not wait
                // for cleanup and may finish before it.
                try
                {
                    //Delete not valid cache/db for asset
                    switch (body.ChangeType)
                    {
                        // Only Delete triggers cleanup, in the order admin notice, blobs, database
                        // entry. A throw stops the later steps and is only logged.
                        case ChangeType.Delete:
                            BriveniaClient.Service.NotifyAdminIfAssetHasBeenDeletedFromDAM(body.Data.BaseId);
                            BriveniaClient.Service.DeleteBlobs(body.Data.BaseId);
                            BriveniaClient.Service.DeleteDatabaseEntry(body.Data.BaseId);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    LogManager.GetLogger(GetType()).Error($"Update: BriveniaWebhook Event, AssetId:{body.Data.BaseId} could not be cleaned up: {ex.Message}", ex);
                }
                // Outside the try, so the event is raised for every change type even when cleanup
                // failed.
                EventHelper.RaiseBriveniaWebhookEvent(body);
            });

            LogManager.GetLogger(GetType()).Information($"Update: BriveniaWebhook Event, Type:{body.ChangeType} ItemId:{body.Data.ItemId} AssetId:{body.Data.BaseId}");

            return Ok();
        }

        /// <summary>
        /// Carries no integration filter, unlike Update, so any caller can check that the endpoint
        /// is reachable.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        public IActionResult Ping()
        {
            return Ok();
        }
    }
}
