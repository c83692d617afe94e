/*
 * Describes a cloud package: its file list, creation time, requested action, description and
 * token, and checks whether the action and creation time are usable.
 */
using System;
using System.Collections.Generic;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
    public class CloudPackageManifest
    {
        public CloudPackageManifest()
        {
            // Default DateCreated property to current datetime
            DateTime currentDateTime = DateTime.Now;
            // The "s" format gives local time as year-month-day, a T, then hours, minutes and
            // seconds, with no time zone, so these dates sort correctly as plain text.
            PackageDateCreated = currentDateTime.ToString("s");  // s = Sortable date/time pattern
        }

        /// <summary>
        /// Null until assigned; AddPackageItem needs it set first.
        /// </summary>
        public List<CloudPackageItem>  PackageFiles { get; set; }
        public string PackageDateCreated { get; set; }
        public string PackageActionRequest { get; set; }
        public string PackageDescription { get; set; }
        public string PackageToken { get; set; }

        /// <summary>
        /// Only "AddToQueue" and "AddToLibrary" pass, compared case-sensitively; a null action also
        /// fails, since IndexOf finds no match and returns -1. Description, token and files are not
        /// checked.
        /// </summary>
        public bool IsValid()
        {
            // Check PackageActionRequest

            if (Array.IndexOf(new[] { "AddToQueue", "AddToLibrary" }, PackageActionRequest) == -1)
            {
                return false;
            }

            if (PackageDateCreated == null)
            {
                return false;
            }

            if (PackageActionRequest == null)
            {
                return false;
            }

            return true;
        }

        public void AddPackageItem(string name, string fileName, string fileType)
        {
            CloudPackageItem newItem = new CloudPackageItem();
            newItem.Name = name;
            newItem.FileName = fileName;
            newItem.FileType = fileType;
            PackageFiles.Add(newItem);
        }

    }
}
