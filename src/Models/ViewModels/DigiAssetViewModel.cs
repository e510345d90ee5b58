/*
 * Gathers what an asset detail view shows: name, content, thumbnail and main URLs, media formats
 * with URLs, grouped metafields, where it is used, crops, folders, dimensions, size and import
 * details.
 */
using System;
using System.Collections.Generic;
using EPiServer.Core;
using Brivenia.Optimizely.Models.Media;

namespace Brivenia.Optimizely.Models.ViewModels;

public class DigiAssetViewModel
    {
        public string Name { get; set; }
        public IBriveniaContent CurrentContent { get; set; }
        public string Thumb { get; set; }
        public string MainUrl { get; set; }
        public ContentReference Reference { get; set; }
        public List<MediaFormatViewModel> MediaFormats { get; set; }

        public List<MetadataSubGroupsViewModel> MetadataSubGroups { get; set; }
        public List<IContent> UsedOn { get; set; }
        public List<IBriveniaImage> Crops { get; set; }
        public List<string> Folders { get; set; }
        public string Dimension { get; set; }
        public int Size { get; set; }
        public DateTime ImportedDate { get; set; }
        public string ImportedBy { get; set; }
    }

    /// <summary>
    /// Groups metafield entries under a group id and name.
    /// </summary>
    public class MetadataSubGroupsViewModel
    {
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public List<MetafieldViewModel> Metafields { get; set; }
    }

    public class MediaFormatViewModel
    {
        public string Name { get; set; }
        public string FormatTypeName { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// Names the property a metafield displays.
    /// </summary>
    public class MetafieldViewModel
    {
        public string PropertyName { get; set; }
    }
