/*
 * Shared constants for the integration: uploader name and version numbers, the asset type ids,
 * output and destination ids, the event ids used when raising content change events, and query and
 * content type strings. Only one member is computed. ImageFormats is built on its first read from
 * the media formats configured on the IBriveniaClient, which it takes from the service locator,
 * and is then cached in a static field. It must therefore not be read before that client is
 * registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Brivenia.Optimizely.Models;
using EPiServer.ServiceLocation;

namespace Brivenia.Optimizely.Constants
{
    public class GlobalConstants
    {
        public static string UPLOADER_NAME = "Episerver";
        public static int BRIVENIA_VERSION_MAJOR = 5;
        public static int BRIVENIA_VERSION_MINOR = 4;

        /// <summary>
        /// Every entry is an id from AssetTypes below. Types not listed here, such as Audio, Word
        /// or Zip, are not in this set.
        /// </summary>
        public static readonly int[] PreviewAbleAssetTypes = { AssetTypes.Video, AssetTypes.Image, AssetTypes.PDF, AssetTypes.Illustrator, AssetTypes.Photoshop, AssetTypes.PowerPoint, AssetTypes.Illustrator };

        //The guid for MetaFieldIds::PM_Title
        public static Guid TITLE_METAFIELD_GUID = Guid.Parse("5EB3EEFC-A043-410F-89B0-29ED3EF37078");

        public static class ContentEventRegistry
        {
            public static readonly Guid RaiserId = new Guid("182D4861-38E1-4F38-9E53-BD1D5FA86A15");
            public static readonly Guid UpdateContentChangesEventId = new Guid("5D96DB5F-FCD1-44B1-9882-D62F120DF5E3");
            public static readonly Guid BriveniaAssetChangeEventId = new Guid("b9afb074-2230-4127-b108-0a528509f7f0");
            /// <summary>
            /// Unlike the fixed ids above, this one is generated each time the type is initialised,
            /// so it differs between application runs and between processes.
            /// </summary>
            public static readonly Guid BriveniaAssetChangeRaiserId = Guid.NewGuid();
        }

        public class OutputIdent
        {
            public const int PREVIEW = 11;

            public const int DOWNLOAD = 44;
        }

        public class Destination
        {
            public const int AssetStorageSM = 11;

            public const int StreamingVideoServer = 10001;

            public const int FrontendDataSM = 10010;
        }


        public class MediaFormatIds
        {
            /// <summary>
            /// Stays null until ImageFormats is first read, then holds the computed array for the
            /// rest of the process.
            /// </summary>
            private static int[] _imageFormat;

            public const String Preview = "Preview";
            public const String Thumbnail = "Thumbnail";

            /// <summary>
            /// All three original-format ids are 0, so the untouched source file shares one id
            /// across videos, images and documents.
            /// </summary>
            public const int Video_Original = 0;
            public const int Image_Original = 0;
            public const int Document_Original = 0;
            public static int[] ImageFormats
            {
                get
                {
                    if (_imageFormat == null)
                    {
                        // Keeps only the configured formats whose AssetTypeIds include Image (4)
                        // and takes their MediaFormatId values, in configuration order.
                        List<int> formats = ServiceLocator.Current.GetInstance<IBriveniaClient>().Configuration.MediaFormats
                            .Where(x => x.AssetTypeIds.Any(p => p == AssetTypes.Image)).Select(x => x.MediaFormatId).ToList();

                        // Puts the original at the front, so configured image formats 12 and 30
                        // give the array [0, 12, 30].
                        formats.Insert(0, Image_Original);

                        // Once cached, the array does not reflect later changes to the client
                        // configuration.
                        _imageFormat = formats.ToArray();
                    }
                    return _imageFormat;
                }
            }
        }
        public class AssetTypes
        {
            public const int Video = 1;
            public const int Audio = 2;
            public const int Image = 4;
            public const int PowerPoint = 5;
            public const int Html = 6;
            public const int Text = 7;
            public const int Word = 8;
            public const int Excel = 9;
            public const int InDesign = 10;
            public const int Zip = 11;
            public const int Meta = 12;
            public const int PDF = 14;
            public const int Archive = 15;
            public const int Photoshop = 16;
            public const int Illustrator = 17;
        }
        public class ContentQueryParameters
        {
            public const string TypeIdentifiers = "typeIdentifiers";
        }

        public class ContentTypes
        {
            public const string ContentFolder = "episerver.core.contentfolder";
            public const string BlockData = "episerver.core.blockdata";
        }

        public static class Content
        {
            public const int MAX_QUERY_CONTENT_COUNT = 400;
        }
        public static class EPiServerUIHintExt
        {
            public const string StringsCollection = "StringsCollection";
        }

    }
}
