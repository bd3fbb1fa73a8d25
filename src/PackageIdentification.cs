/*
 * Groups a package code, product code and version as one value.
 */
using System;

namespace LormeRex
{
    internal struct PackageIdentification
    {
        public Guid PackageCode { get; set; }
        public Version Version { get; set; }
        public Guid ProductCode { get; set; }
    }
}
