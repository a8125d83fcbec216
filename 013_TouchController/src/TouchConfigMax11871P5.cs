/*
 * Adds eight panel settings to TouchConfigBase and converts the whole configuration to and from a
 * flat byte list. Decode and Encode walk the same field order. Decode also drops six leading bytes
 * that Encode never writes, and Encode appends a checksum computed over everything before it.
 * Every property setter raises a change notification and refreshes the text. Decode, Clone and
 * Clear set IsBatchUpdate around their bulk assignments and call UpdateText once at the end, even
 * after an error, which they log instead of throwing.
 */
using Shared;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TouchController
{
    /// <summary>
    /// Members such as ConfigId, TxArray, Range, Frequency and CheckSum are inherited; this type
    /// adds ThresholdMovement through CustomerInfo1 and overrides the codec, copy and reset
    /// methods.
    /// </summary>
    public class TouchConfigMax11871P5 : TouchConfigBase
    {
        /// <summary>
        /// These field initialisers only apply to a new instance; Clear sets all eight properties
        /// to 0 instead, so after Clear TrackingThreshold is 0, not 0x2a, and
        /// ButtonsPressedThreshold is 0, not -200.
        /// </summary>
        private short _thresholdMovement = 1;
        public short ThresholdMovement
        {
            get{ return _thresholdMovement; }
            set
            {
                // Same pattern in all eight value setters: assigning the current value does
                // nothing, so neither PropertyChanged nor UpdateText runs; only a real change
                // stores the value, notifies under the property's own name and refreshes the text.
                if( _thresholdMovement != value )
                {
                    _thresholdMovement = value;
                    OnPropertyChanged( "ThresholdMovement" );
                    UpdateText();
                }
            }
        }

        private byte _trackingThreshold = 0x2a;
        public byte TrackingThreshold
        {
            get{ return _trackingThreshold; }
            set
            {
                if( _trackingThreshold != value )
                {
                    _trackingThreshold = value;
                    OnPropertyChanged( "TrackingThreshold" );
                    UpdateText();
                }
            }
        }

        private byte _reserved02 = 0;
        public byte Reserved02
        {
            get{ return _reserved02; }
            set
            {
                if( _reserved02 != value )
                {
                    _reserved02 = value;
                    OnPropertyChanged( "Reserved02" );
                    UpdateText();
                }
            }
        }

        private byte _reserved03 = 0;
        public byte Reserved03
        {
            get{ return _reserved03; }
            set
            {
                if( _reserved03 != value )
                {
                    _reserved03 = value;
                    OnPropertyChanged( "Reserved03" );
                    UpdateText();
                }
            }
        }

        private short _buttonsPressedThreshold = (short)-200;
        public short ButtonsPressedThreshold
        {
            get{ return _buttonsPressedThreshold; }
            set
            {
                if( _buttonsPressedThreshold != value )
                {
                    _buttonsPressedThreshold = value;
                    OnPropertyChanged( "ButtonsPressedThreshold" );
                    UpdateText();
                }
            }
        }

        private short _buttonsReleaseThreshold = (short)-75;
        public short ButtonsReleaseThreshold
        {
            get{ return _buttonsReleaseThreshold; }
            set
            {
                if( _buttonsReleaseThreshold != value )
                {
                    _buttonsReleaseThreshold = value;
                    OnPropertyChanged( "ButtonsReleaseThreshold" );
                    UpdateText();
                }
            }
        }

        private short _customerInfo0 = 0;
        public short CustomerInfo0
        {
            get{ return _customerInfo0; }
            set
            {
                if( _customerInfo0 != value )
                {
                    _customerInfo0 = value;
                    OnPropertyChanged( "CustomerInfo0" );
                    UpdateText();
                }
            }
        }

        private short _customerInfo1 = 0;
        public short CustomerInfo1
        {
            get{ return _customerInfo1; }
            set
            {
                if( _customerInfo1 != value )
                {
                    _customerInfo1 = value;
                    OnPropertyChanged( "CustomerInfo1" );
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Excluded from XML serialization. It is backed by the inherited _refConfig field, and the
        /// getter yields null when that field holds a config of another type. Unlike the value
        /// properties, its setter does not call UpdateText.
        /// </summary>
        [XmlIgnore]
        public TouchConfigMax11871P5 RefConfig
        {
            get{ return _refConfig as TouchConfigMax11871P5; }
            set
            {
                if( _refConfig != value )
                {
                    _refConfig = value;
                    OnPropertyChanged( "RefConfig" );
                }
            }
        }

        /// <summary>
        /// After the base call, a config that is not a TouchConfigMax11871P5 makes the cast null,
        /// so _refConfig ends up null here.
        /// </summary>
        public override void SetReference( ConfigBase config )
        {
            base.SetReference( config );
            RefConfig = config as TouchConfigMax11871P5;
        }

        public override bool Decode( List<byte> buffer )
        {
            bool ret = false;

            try
            {
                IsBatchUpdate = true;
                // This mutates the caller's list. A buffer shorter than six bytes makes
                // RemoveRange throw, which lands in the catch and yields false.
                buffer.RemoveRange( 0, 6 ); //remove reserved bytes

                ByteBufferReader reader = new ByteBufferReader( buffer );

                ConfigId = reader.ReadInt16();
                TxCount = reader.ReadByte();
                RxCount = reader.ReadByte();
                FrameRateActive = reader.ReadInt16();
                FrameRateIdle = reader.ReadInt16();
                TouchRptMode = reader.ReadByte();
                MaxFinger = reader.ReadByte();
                // Element counts come from the existing TxArray, RxArray and DiscreteButtons
                // collections, not from the TxCount and RxCount just read, so the buffer must
                // match the current array sizes.
                for( int i = 0; i < TxArray.Count; i++ )
                    TxArray[i].Number = reader.ReadByte();
                for( int i = 0; i < RxArray.Count; i++ )
                    RxArray[i].Number = reader.ReadByte();
                for( int i = 0; i < DiscreteButtons.Count; i++ )
                    DiscreteButtons[i].Number = reader.ReadInt16();
                Range.X = reader.ReadInt16();
                Range.Y = reader.ReadInt16();
                // From here the read order must mirror Encode exactly; any reordering shifts every
                // later field.
                ThresholdMovement = reader.ReadInt16();
                Sensitivity = reader.ReadInt16();
                DefaultPowerMode = reader.ReadByte();
                IdleOut = reader.ReadByte();
                Frequency.DefaultScan = reader.ReadInt16();
                Frequency.BackUp = reader.ReadInt16();
                Frequency.SecondBackUp = reader.ReadInt16();
                SensitivityThreshold.Normal = reader.ReadInt16();
                SensitivityThreshold.High = reader.ReadInt16();
                MetalTraceCompensation.Value = reader.ReadByte();
                // The wire order is Reserved02, TrackingThreshold, Reserved03, which differs from
                // the order the properties are declared in.
                Reserved02 = reader.ReadByte();
                TrackingThreshold = reader.ReadByte();
                Reserved03 = reader.ReadByte();
                ButtonsPressedThreshold = reader.ReadInt16();
                ButtonsReleaseThreshold = reader.ReadInt16();
                CustomerInfo0 = reader.ReadInt16();
                CustomerInfo1 = reader.ReadInt16();
                // The stored checksum is taken as is; nothing here compares it with a recomputed
                // value.
                CheckSum = reader.ReadUInt16();
                ret = true;
            }
            catch( Exception err )
            {
                // Fields assigned before the exception keep their new values, so a failed decode
                // can leave a partly updated config.
                Logger.AddError( "Failed to decode TouchConfigMax11871P5: {0}", err.Message );
            }
            finally
            {
                // Runs on success and on failure, so the batch flag is always cleared and the text
                // rebuilt once.
                IsBatchUpdate = false;
                UpdateText();
            }
            
            return ret;
        }

        public override List<byte> Encode()
        {
            try
            {
                // The output has no six-byte prefix, so feeding it straight back to Decode would
                // drop the first six bytes of real data.
                ByteBufferWriter writer = new ByteBufferWriter();

                writer.Write( ConfigId );
                writer.Write( TxCount );
                writer.Write( RxCount );
                writer.Write( FrameRateActive );
                writer.Write( FrameRateIdle );
                writer.Write( TouchRptMode );
                writer.Write( MaxFinger );
                // The byte cast keeps only the low 8 bits in the default unchecked context, so a
                // Number of 300 is written as 44.
                for( int i = 0; i < TxArray.Count; i++ )
                    writer.Write( (byte)TxArray[i].Number );
                for( int i = 0; i < RxArray.Count; i++ )
                    writer.Write( (byte)RxArray[i].Number );
                for( int i = 0; i < DiscreteButtons.Count; i++ )
                    writer.Write( DiscreteButtons[i].Number );
                writer.Write( Range.X );
                writer.Write( Range.Y );
                writer.Write( ThresholdMovement );
                writer.Write( Sensitivity );
                writer.Write( DefaultPowerMode );
                writer.Write( IdleOut );
                writer.Write( Frequency.DefaultScan );
                writer.Write( Frequency.BackUp );
                writer.Write( Frequency.SecondBackUp );
                writer.Write( SensitivityThreshold.Normal );
                writer.Write( SensitivityThreshold.High );
                writer.Write( MetalTraceCompensation.Value );
                writer.Write( Reserved02 );
                writer.Write( TrackingThreshold );
                writer.Write( Reserved03 );
                writer.Write( ButtonsPressedThreshold );
                writer.Write( ButtonsReleaseThreshold );
                writer.Write( CustomerInfo0 );
                writer.Write( CustomerInfo1 );
                // The checksum covers every field written so far. It is stored in CheckSum as a
                // side effect and then appended as the final field.
                List<byte> data = writer.Buffer;
                CheckSum = XMatrix.CalculateChecksum( data );
                writer.Write( CheckSum );

                return writer.Buffer;
            }
            catch( Exception err )
            {
                Logger.AddError( "Failed to encode TpuchConfigP5: {0}", err.Message );
                // Callers get null rather than an exception and must check for it.
                return null;
            }
        }

        public override void Clone( ConfigBase config )
        {
            try
            {
                IsBatchUpdate = true;
                // The base fields are copied first, inside the same batch.
                base.Clone( config );

                TouchConfigMax11871P5 source = config as TouchConfigMax11871P5;
                // A source of another type copies only the base fields and leaves RefConfig
                // untouched.
                if( source != null )
                {
                    ThresholdMovement = source.ThresholdMovement;
                    TrackingThreshold = source.TrackingThreshold;
                    Reserved02 = source.Reserved02;
                    Reserved03 = source.Reserved03;
                    ButtonsPressedThreshold = source.ButtonsPressedThreshold;
                    ButtonsReleaseThreshold = source.ButtonsReleaseThreshold;
                    CustomerInfo0 = source.CustomerInfo0;
                    CustomerInfo1 = source.CustomerInfo1;

                    // After a clone, RefConfig points at the object copied from.
                    RefConfig = source;
                }
            }
            catch( Exception err )
            {
                Logger.AddError( "Failed to clone TouchConfigMax11871P5: {0}", err.Message );
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }

        public override void Clear()
        {
            try
            {
                IsBatchUpdate = true;
                // The base reset runs first, then the eight local fields are zeroed inside the
                // same batch.
                base.Clear();

                ThresholdMovement = 0;
                TrackingThreshold = 0;
                Reserved02 = 0;
                Reserved03 = 0;
                ButtonsPressedThreshold = 0;
                ButtonsReleaseThreshold = 0;
                CustomerInfo0 = 0;
                CustomerInfo1 = 0;
            }
            catch( Exception err )
            {
                Logger.AddError( "Failed to clear TouchConfigMax11871P5: {0}", err.Message );
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }
    }
}
