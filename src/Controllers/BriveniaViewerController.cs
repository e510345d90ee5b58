/*
 * Editor pages for cropping Brivenia images. Crop renders the crop view for the image named by the
 * id query value, together with the configured crops. PerformCrop receives the chosen crops and
 * asks the client to create each one, either replacing a matching existing crop, overwriting the
 * original image or creating a new asset. Both actions first run a connection check. If it fails,
 * they notify the editor and return either the 503 view or success false.
 */
using Brivenia.Optimizely.Attributes;
using Brivenia.Optimizely.Constants;
using Brivenia.Optimizely.Extensions;
using Brivenia.Optimizely.Models;
using Brivenia.Optimizely.Models.ViewModels;
using EPiServer;
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using EPiServer.Framework.Localization;
using static Brivenia.Optimizely.Constants.GlobalConstants;
using Brivenia.Optimizely.Models.Media;

namespace Brivenia.Optimizely.Controllers
{
	[Authorize(Roles = "WebEditors,WebAdmins,Administrators,BriveniaEditors")]
	public class BriveniaViewerController : BriveniaController
	{
		private readonly IContentRepository _contentRepository;
		private readonly LocalizationService _localizationService;

		public BriveniaViewerController(IContentRepository contentRepository, LocalizationService localizationService)
		{
			_contentRepository = contentRepository;
			_localizationService = localizationService;
		}

		public ActionResult Index()
		{
			return Content("test");
		}

		public ActionResult Crop()
		{
			if (!BriveniaClient.Service.ConnectionCheck())
			{
				BriveniaClient.Service.NotifyEditor(BriveniaClient.Service.Configuration.Name,
					_localizationService.UITranslate("/brivenia/messages/notification/subject/connectiondown"),
					_localizationService.UITranslate("/brivenia/messages/error/lostconnection"));

				return View("503_Error");
			}

			ContentReference reference = ContentReference.Parse((string)Request.Query["id"]);
			IBriveniaImage digiContent = _contentRepository.Get<IBriveniaImage>(reference);

			// CurrentImage is null when the loaded content is not ImageData, while
			// CurrentDigiContent is still set.
			CropViewModel model = new CropViewModel
			{
				CurrentDigiContent = digiContent,
				CurrentImage = digiContent as ImageData,
				Crops = BriveniaClient.Service.Configuration.Crops.Select(c =>
				{
					// Each configured crop is offered with TargetAssetId 0, which means create
					// new, as noted in PerformCrop.
					c.TargetAssetId = 0;
					return c;
				}).ToList()
			};

			return View(model);
		}

		[HttpPost]
		public ActionResult PerformCrop(CropRequestModel sendData)
		{
			if (!BriveniaClient.Service.ConnectionCheck())
			{
				BriveniaClient.Service.NotifyEditor(BriveniaClient.Service.Configuration.Name,
					_localizationService.UITranslate("/brivenia/messages/notification/subject/connectiondown"),
					_localizationService.UITranslate("/brivenia/messages/error/lostconnection"));
				return Json(new { success = false });
			}

			ContentReference reference = ContentReference.Parse(sendData.Reference);
			IBriveniaImage digiContent = _contentRepository.Get<IBriveniaImage>(reference);


			List<string> errors = new List<string>();

			// Existing crops are read once before the loop and matched by CropName to decide which
			// asset each crop overwrites.
			List<IBriveniaImage> currentCrops = digiContent.GetCrops().ToList();

			foreach (Crop crop in sendData.Crops)
			{
				//Set cropped version to target asset id (0 equals create new)
				if (sendData.IsOverrideOriginal)
				{
					// With override set, every crop targets the original image's own content id
					// and so replaces it.
					crop.TargetAssetId = digiContent.ContentLink.ID;
				}
				else if (currentCrops.Any())
				{
					// SingleOrDefault throws if two existing crops share a name. No match gives 0,
					// meaning create new. When the image has no crops and override is off,
					// TargetAssetId keeps whatever value the request sent.
					IBriveniaImage matchingContent = currentCrops.SingleOrDefault(t => t.CropName == crop.CropName);
					crop.TargetAssetId = matchingContent != null ? matchingContent.ContentLink.ID : 0;
				}

				//Try to create cropped version
				if (!BriveniaClient.Service.CreateCrop(crop, digiContent))
				{
					// A failed crop does not stop the loop, so the remaining crops are still
					// attempted and their names collected.
					errors.Add(crop.CropName);
				}
			}

			// One failure makes the whole response success false, even though crops that succeeded
			// were already created.
			if (errors.Any())
			{
				LogManager.GetLogger(GetType()).Error($"BriveniaViewerController::PerformCrop: Crops error, versions {string.Join(",", errors.ToArray())} haven't been created");
				return Json(new { success = false });
			}

			// The cropping-progress notice is sent only after every crop request has succeeded.
			BriveniaClient.Service.NotifyEditor(_localizationService.UITranslate("/brivenia/messages/notification/type/brivenianotification"),
				_localizationService.UITranslate("/brivenia/messages/notification/subject/cropping"),
				_localizationService.UITranslate("/brivenia/messages/notification/content/cropprogress"));
			return Json(new { success = true });
		}
	}
}
