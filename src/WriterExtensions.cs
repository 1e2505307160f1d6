/*
 * Serializes the arguments of the Secret Service calls into a MessageWriter, which is passed by
 * ref so every helper appends at the same position. A property dictionary writes each value
 * through WriteDBusVariant, and a variant holding a{ss} in turn goes through WriteDictionary_aess.
 * The variant signatures handled here are the same five that ReaderExtensions reads back.
 */
using System;
using System.Collections.Generic;
using Tmds.DBus.Protocol;

namespace Tmds.DBus.SourceGenerator
{
    /// <summary>
    /// Writes the argument types of the Secret Service calls, each named after its D-Bus signature.
    /// </summary>
    internal static class WriterExtensions
    {
        /// <summary>
        /// Writes the variant's signature, then its value as that signature requires.
        /// </summary>
        public static void WriteDBusVariant(this ref MessageWriter writer, DBusVariantItem value)
        {
            writer.WriteSignature(value.Signature);
            // The value is cast to the type its signature implies. For example, "s" holding a
            // byte[] throws InvalidCastException, and by then the signature is already in the
            // writer.
            switch (value.Signature)
            {
                case "s":
                    writer.WriteString((string)value.Value);
                    break;
                case "o":
                    writer.WriteObjectPath((ObjectPath)value.Value);
                    break;
                case "ao":
                    writer.WriteArray_ao((ObjectPath[])value.Value);
                    break;
                case "ay":
                    writer.WriteArray((byte[])value.Value);
                    break;
                case "a{ss}":
                    writer.WriteDictionary_aess((Dictionary<string, string>)value.Value);
                    break;
                default:
                    throw new NotSupportedException($"Variant signature '{value.Signature}' is not supported.");
            }
        }

        public static void WriteArray_ao(this ref MessageWriter writer, ObjectPath[] values)
        {
            writer.WriteArray(values);
        }

        public static void WriteDictionary_aess(this ref MessageWriter writer, Dictionary<string, string> values)
        {
            // WriteDictionaryStart returns the array's start, which WriteDictionaryEnd needs to
            // fill in the length once every entry is written. An empty dictionary still writes a
            // zero-length array.
            var arrayStart = writer.WriteDictionaryStart();
            foreach (var item in values)
            {
                // Each entry starts on its own alignment boundary before its key and value are
                // written.
                writer.WriteDictionaryEntryStart();
                writer.WriteString(item.Key);
                writer.WriteString(item.Value);
            }
            writer.WriteDictionaryEnd(arrayStart);
        }

        public static void WriteDictionary_aesv(this ref MessageWriter writer, Dictionary<string, DBusVariantItem> values)
        {
            var arrayStart = writer.WriteDictionaryStart();
            foreach (var item in values)
            {
                writer.WriteDictionaryEntryStart();
                writer.WriteString(item.Key);
                writer.WriteDBusVariant(item.Value);
            }
            writer.WriteDictionaryEnd(arrayStart);
        }

        public static void WriteStruct_roayaysz(this ref MessageWriter writer, (ObjectPath, byte[], byte[], string) value)
        {
            // Only the start is marked, which aligns to the 8-byte boundary that D-Bus structs
            // need. The fields follow in the order of the signature (oayays): session, parameters,
            // value, content type.
            writer.WriteStructureStart();
            writer.WriteObjectPath(value.Item1);
            writer.WriteArray(value.Item2);
            writer.WriteArray(value.Item3);
            writer.WriteString(value.Item4);
        }
    }
}
