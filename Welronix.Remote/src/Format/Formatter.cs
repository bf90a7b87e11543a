/*
 * Generic formatter contract: initialized from Metadata, it names its supported formatter types,
 * entity types and fields, checks a string for validity and formats values of T.
 */
using System;
using System.Collections.Generic;

namespace Welronix.Remote.Format
{
    [Flags]
    public enum FormatterType
    {
        Phonenumber = 0x0001,
        Mobilenumber = 0x0002,
    }

    public interface IFormatter<T>
    {
        void Initialize(Metadata m);

        string Name { get; }
        FormatterType Supports { get; }
        EntityType EntityTypes { get; }
        List<string> Fields { get; }

        bool IsValid(string v);
        
        T Format(T v);

        bool Format(T v, out T formatted);
    }
}
