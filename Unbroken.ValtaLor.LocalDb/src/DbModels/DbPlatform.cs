/*
 * Holds one platform row with its hardware and release details, and its alternate names loaded
 * through the Name relation.
 */
using System;
using System.Collections.Generic;

namespace Unbroken.ValtaLor.LocalDb.DbModels;

public class DbPlatform
{
    #region Properties

    public string? Category { get; set; }

    public string? Cpu { get; set; }

    public string? Developer { get; set; }

    public string? Display { get; set; }

    public bool Emulated { get; set; }

    public string? Graphics { get; set; }

    public string? Manufacturer { get; set; }

    public string? MaxControllers { get; set; }

    public string? Media { get; set; }

    public string? Memory { get; set; }

    public string? Name { get; set; }

    public string? Notes { get; set; }

    public DateTime? ReleaseDate { get; set; }

    public string? Sound { get; set; }

    public bool UseMameFiles { get; set; }

    /// <summary>
    /// Filled through the relation keyed on Name in DbPlatformConfiguration.
    /// </summary>
    public List<DbPlatformAlternateName>? PlatformAlternateNames { get; set; }

    #endregion
}
