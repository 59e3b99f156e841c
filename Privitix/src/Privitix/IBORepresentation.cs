using System;
using System.Collections;
using System.Collections.Generic;

namespace Privitix
{
    /// <summary>
    /// Defines an object providing name and ID of an Business Object type, intended for
    /// use in GUIs or similar.
    /// 
    /// Can be used with classes implementing the <see cref="IBORepresentationReader"/> interface.
    /// </summary>
    public interface IBORepresentation
    {
        /// <summary>
        /// Identifier of the Business Object type, listed together with Name and Description for
        /// display.
        /// </summary>
        int ID { get; }
        string Name { get; }
        string Description { get; }
        /// <summary>
        /// The .NET type of the Business Object this record describes.
        /// </summary>
        Type RepresentingBOType { get; }
    }

    /// <summary>
    /// Read <see cref="IBORepresentation"/> records from the WelmeRel database.
    /// </summary>
    public interface IBORepresentationReader
    {
        /// <summary>
        /// Get <see cref="IBORepresentation"/> records by application ID.
        /// </summary>
        /// <param name="iApplicationID"></param>
        /// <returns></returns>
        IEnumerable<IBORepresentation> GetByApplication(int iApplicationID);
    }
}
