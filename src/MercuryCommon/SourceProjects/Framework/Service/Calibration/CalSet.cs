/*
 * A named calibration set, default or user, that maps each calibration type to one calibration
 * GUID and has a binary form for instrument files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CalroVex.MercuryCommonCalibrationService.Enums;

namespace CalroVex.MercuryCommonCalibrationService
{
    public class CalSet : ICalSet
    {
        public CalSet(CalSetType type, string name)
        {
            Type = type;
            Name = name;
        }

        /// <summary>
        /// Every field, including Type, comes from the reader.
        /// </summary>
        public CalSet(BinaryReader reader)
        {
            FastRead(reader, null, null);
        }

        public CalSetType Type { get; private set; }
        public string Name { get; set; }
        public Dictionary<CalibrationTypes, Guid> Calibrations { get; } = new Dictionary<CalibrationTypes, Guid>();

        /// <summary>
        /// Layout: Int32 type, length-prefixed Name, Int32 count, then per entry an Int32 type and
        /// 16 GUID bytes (20 bytes each); a set named "kept" with one entry takes 4+1+4+4+20 = 33
        /// bytes. A null Name makes Write(string) throw ArgumentNullException.
        /// </summary>
        public void FastWrite(BinaryWriter writer, object context)
        {
            writer.Write((int) Type);
            writer.Write(Name);
            writer.Write(Calibrations.Count);
            foreach (var calibration in Calibrations)
            {
                writer.Write((int) calibration.Key);
                writer.Write(calibration.Value.ToByteArray());
            }
        }

        public void FastRead(BinaryReader reader, object context, object owner)
        {
            Type = (CalSetType) reader.ReadInt32();
            Name = reader.ReadString();
            // Cleared so reading replaces the existing entries; a type repeated in the stream
            // makes Dictionary.Add throw ArgumentException, and a stream that ends early throws
            // EndOfStreamException.
            Calibrations.Clear();
            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                Calibrations.Add((CalibrationTypes) reader.ReadInt32(), new Guid(reader.ReadBytes(16)));
            }
        }
    }
}
