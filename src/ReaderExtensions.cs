/*
 * Turns the body of a reply or signal message into C# values. Each ReadMessage_ method gets a
 * fresh body reader and reads the fields in signature order, using the ref Reader helpers below
 * for arrays, dictionaries, structs and variants. The Reader is passed by ref, so each helper
 * advances the same position and the next field starts where the last one ended. Variant bodies
 * can only hold the five signatures that ReadDBusVariant knows; any other makes the read throw.
 */
using System;
using System.Collections.Generic;
using Tmds.DBus.Protocol;

namespace Tmds.DBus.SourceGenerator
{
    /// <summary>
    /// Reads reply and signal bodies; each ReadMessage_ method is named after the body's signature
    /// ("v_" for the variant of a Properties.Get reply, "r…z" for a struct, "ae…" for a dictionary).
    /// </summary>
    internal static class ReaderExtensions
    {
        public static ObjectPath ReadMessage_o(this Message message, object? _)
        {
            var reader = message.GetBodyReader();
            return reader.ReadObjectPath();
        }

        public static ObjectPath[] ReadMessage_ao(this Message message, object? _)
        {
            var reader = message.GetBodyReader();
            return reader.ReadArray_ao();
        }

        public static (ObjectPath, ObjectPath) ReadMessage_oo(this Message message, object? _)
        {
            var reader = message.GetBodyReader();
            // C# evaluates tuple elements left to right, so the two paths are read in body order.
            // The same holds for the other tuple-returning readers here.
            return (reader.ReadObjectPath(), reader.ReadObjectPath());
        }

        public static (ObjectPath[], ObjectPath) ReadMessage_aoo(this Message message, object? _)
        {
            var reader = message.GetBodyReader();
            return (reader.ReadArray_ao(), reader.ReadObjectPath());
        }

        public static (ObjectPath[], ObjectPath[]) ReadMessage_aoao(this Message message, object? _)
        {
            var reader = message.GetBodyReader();
            return (reader.ReadArray_ao(), reader.ReadArray_ao());
        }

        public static (DBusVariantItem, ObjectPath) ReadMessage_vo(this Message message, object? _)
        {
            var reader = message.GetBodyReader();
            // The variant is read before the object path, matching the "vo" order in the body; the
            // variant's own signature decides how far the reader moves.
            return (ReadDBusVariant(ref reader), reader.ReadObjectPath());
        }

        public static (bool, DBusVariantItem) ReadMessage_bv(this Message message, object? _)
        {
            var reader = message.GetBodyReader();
            return (reader.ReadBool(), ReadDBusVariant(ref reader));
        }

        public static string ReadMessage_v_s(this Message message, object? _)
        {
            var reader = message.GetBodyReader();
            // A Properties.Get reply is one variant, so its signature, given here as the one
            // expected, is consumed before the value itself is read.
            reader.ReadSignature("s");
            return reader.ReadString();
        }

        public static bool ReadMessage_v_b(this Message message, object? _)
        {
            var reader = message.GetBodyReader();
            reader.ReadSignature("b");
            return reader.ReadBool();
        }

        public static ulong ReadMessage_v_t(this Message message, object? _)
        {
            var reader = message.GetBodyReader();
            reader.ReadSignature("t");
            return reader.ReadUInt64();
        }

        public static ObjectPath[] ReadMessage_v_ao(this Message message, object? _)
        {
            var reader = message.GetBodyReader();
            reader.ReadSignature("ao");
            return reader.ReadArray_ao();
        }

        public static Dictionary<string, string> ReadMessage_v_aess(this Message message, object? _)
        {
            var reader = message.GetBodyReader();
            reader.ReadSignature("a{ss}");
            return reader.ReadDictionary_aess();
        }

        public static (ObjectPath, byte[], byte[], string) ReadMessage_roayaysz(this Message message, object? _)
        {
            var reader = message.GetBodyReader();
            return ReadStruct_roayaysz(ref reader);
        }

        public static Dictionary<ObjectPath, (ObjectPath, byte[], byte[], string)> ReadMessage_aeoroayaysz(this Message message, object? _)
        {
            var reader = message.GetBodyReader();
            var dictionary = new Dictionary<ObjectPath, (ObjectPath, byte[], byte[], string)>();
            // ReadDictionaryStart returns where the array ends, and HasNext compares the reader's
            // position with that end. An empty dictionary therefore gives an empty result, and
            // each pass reads one object-path key followed by its struct.
            var dictionaryEnd = reader.ReadDictionaryStart();
            while (reader.HasNext(dictionaryEnd))
            {
                var key = reader.ReadObjectPath();
                // Assigning through the indexer means a repeated key keeps the last struct read,
                // where Add would throw.
                dictionary[key] = ReadStruct_roayaysz(ref reader);
            }
            return dictionary;
        }

        public static ObjectPath[] ReadArray_ao(this ref Reader reader)
        {
            return reader.ReadArrayOfObjectPath();
        }

        public static string[] ReadArray_as(this ref Reader reader)
        {
            return reader.ReadArrayOfString();
        }

        public static Dictionary<string, string> ReadDictionary_aess(this ref Reader reader)
        {
            var dictionary = new Dictionary<string, string>();
            var dictionaryEnd = reader.ReadDictionaryStart();
            while (reader.HasNext(dictionaryEnd))
            {
                var key = reader.ReadString();
                // As in the struct dictionary, a repeated string key keeps its last value instead
                // of throwing.
                dictionary[key] = reader.ReadString();
            }
            return dictionary;
        }

        private static (ObjectPath, byte[], byte[], string) ReadStruct_roayaysz(ref Reader reader)
        {
            // D-Bus structs start on an 8-byte boundary, so padding is skipped first. The four
            // fields then follow: session path, parameters bytes, value bytes and content type.
            reader.AlignStruct();
            return (reader.ReadObjectPath(), reader.ReadArrayOfByte(), reader.ReadArrayOfByte(), reader.ReadString());
        }

        private static DBusVariantItem ReadDBusVariant(ref Reader reader)
        {
            // The signature string read first decides how the value after it is parsed. The five
            // cases match the types DBusVariantItem documents. Any other signature throws
            // NotSupportedException rather than guessing the value's layout, so the whole message
            // read fails.
            var signature = reader.ReadSignatureAsString();
            switch (signature)
            {
                case "s":
                    return new DBusVariantItem(signature, reader.ReadString());
                case "o":
                    return new DBusVariantItem(signature, reader.ReadObjectPath());
                case "ao":
                    return new DBusVariantItem(signature, reader.ReadArray_ao());
                case "ay":
                    return new DBusVariantItem(signature, reader.ReadArrayOfByte());
                case "a{ss}":
                    return new DBusVariantItem(signature, reader.ReadDictionary_aess());
                default:
                    throw new NotSupportedException($"Variant signature '{signature}' is not supported.");
            }
        }
    }
}
