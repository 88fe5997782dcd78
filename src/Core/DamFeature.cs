/*
 * Holds the descriptive fields every DAM feature shares: a name, a type label and optional
 * last-modified data. The constructor sets only Name and Type, so LastModifiedDate and
 * LastModifiedBy stay null until a caller assigns them. Derived classes pass a fixed type label to
 * this constructor instead of letting callers choose one.
 */
using System;

namespace EPiServer.Cms.DamIntegration.UI.Core;

/// <summary>
/// Represents a base DAM feature.
/// </summary>
public class DamFeature
{
    /// <summary>
    /// Gets or sets the name of the DAM feature.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the type of the DAM feature.
    /// </summary>
    public string Type { get; set; }

    /// <summary>
    /// Gets or sets the last modified date of the object.
    /// </summary>
    public DateTime? LastModifiedDate { get; set; }

    /// <summary>
    /// Gets or sets the last modified by of the object.
    /// </summary>
    public string LastModifiedBy { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DamFeature"/> class.
    /// </summary>
    /// <param name="name">The name of the DAM feature.</param>
    /// <param name="type">The type of the DAM feature.</param>
    public DamFeature(string name, string type)
    {
        Name = name;
        Type = type;
    }
}
