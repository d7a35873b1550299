/*
 * Wraps a PID2 controller as a logic port. CreateConnectors builds the parameter, input and output
 * connectors, gives them defaults and constructs PID2 with four callbacks. Through these callbacks
 * the controller reads Current, SollTemp and Ventil (falling back to DownPos) and writes its
 * result back to Ventil. SchemaStarted and a set Freigabe push the connector values into the
 * controller and enable it, while SchemaStopping and a cleared Freigabe disable it and, when
 * DownPos has a value, park Ventil there. While enabled, a changed Current can stop or restart the
 * controller depending on the Toleranz band, and parameter changes are forwarded live under a
 * per-block lock name. Serialization writes one version byte before the base data.
 */
using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    #region Connectors

    // ReSharper disable once InconsistentNaming
    public class PIDPortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable
    {
        /// <summary>
        /// Connectors
        /// </summary>
        public enum Connectors : byte
        {
            /// <summary>
            /// Current Temperature. Value is 3_7 (I_1).
            /// Input.
            /// </summary>
            Current = 1,

            /// <summary>
            /// Freigabe.
            /// </summary>
            Freigabe = 2,

            /// <summary>
            /// P Parameter.
            /// Passive.
            /// </summary>
            ParaP = 11,

            /// <summary>
            /// I Parameter.
            /// Passive.
            /// </summary>
            ParaI = 12,

            /// <summary>
            /// D Parameter.
            /// Passive.
            /// </summary>
            ParaD = 13,

            /// <summary>
            /// Soll Temperatur (Ziel Temperatur).
            /// </summary>
            SollTemp = 14,

            /// <summary>
            /// Ventilator Drehzahl (Ausgang).
            /// </summary>
            Ventil = 15,

            /// <summary>
            /// Down Position.
            /// </summary>
            DownPos = 17,

            /// <summary>
            /// Tolerance.
            /// </summary>
            Toleranz = 18,


            /// <summary>
            /// Frequency.
            /// </summary>
            Frequence = 22,
            

            /// <summary>
            /// Minimum value of the current value (e.g. temperature minimum).
            /// </summary>
            ProcessValueMin = 23,

            /// <summary>
            /// Maximum value of the current value (e.g. temperature maximum).
            /// </summary>
            ProcessValueMax = 24,

            /// <summary>
            /// Minimum output to the fan.
            /// </summary>
            OutputMin = 25,

            /// <summary>
            /// Maximum output to the fan.
            /// </summary>
            OutputMax = 26,

            /// <summary>
            /// Start with down position.
            /// </summary>
            StartAtDownPosition = 27,
        }

        /// <summary>
        /// Parameter für P Regler. Beispiel 1
        /// </summary>
        public PortConnector ParaP;

        /// <summary>
        /// Parameter für I Regler. Beispiel 0.05
        /// </summary>
        public PortConnector ParaI;

        /// <summary>
        /// Parameter für D Regler. Beispiel 0
        /// </summary>
        public PortConnector ParaD;

        /// <summary>
        /// Down Position des Lüfters. Beispiel 0
        /// </summary>
        public PortConnector DownPos;

        /// <summary>
        ///  Soll-Temperatur. Beispiel 180°C
        /// </summary>
        public PortConnector SollTemp;

        /// <summary>
        /// Ventilstellung des Lüfters. Beispiel DownPos, vorher aber 0
        /// </summary>
        public PortConnector Ventil;

        /// <summary>
        /// Toleranz für Soll-Temperatur. Beispiel 0.25°C
        /// </summary>
        public PortConnector Toleranz;

        /// <summary>
        /// Rechnungsfrequenz. Beispiel 0.5Hz
        /// </summary>
        public PortConnector Frequence;


        /// <summary>
        /// Minimaler process wert.
        /// </summary>
        public PortConnector ProcessValueMin;

        /// <summary>
        /// Maximaler process wert.
        /// </summary>
        public PortConnector ProcessValueMax;

        /// <summary>
        /// Minimaler output wert. Beispiel 20
        /// </summary>
        public PortConnector OutputMin;

        /// <summary>
        /// Maximaler output wert. Beispiel 100
        /// </summary>
        public PortConnector OutputMax;

        /// <summary>
        /// Boolean connector; the value 100 is read as true. It is only read in ActivatePID, so a
        /// change takes effect at the next activation.
        /// </summary>
        public PortConnector StartAtDownPosition;
        /// <summary>
        /// Name of the monitor shared by ConnectorValueChanged and OnFreigabeChanged. It is built
        /// from FBAddress in CreateConnectors, so each block address gets its own name.
        /// </summary>
        private string LockObject;
        /// <summary>
        /// Controller instance, created in CreateConnectors and set to null by Dispose. Every
        /// method that uses it must therefore run before Dispose.
        /// </summary>
        private PID2 _pid;
        /// <summary>
        /// Version byte written by Serialize; DeSerialize accepts only 1.
        /// </summary>
        private byte SerializeVersion = 1;

        /// <summary>
        /// .ctor
        /// </summary>
        /// <param name="fb"></param>
        /// <param name="iFBAddress">Functionblock-Adresse</param>
        public PIDPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.PID)
        {
            // Builds all connectors and the controller. The overrides below dereference these
            // fields and _pid, so this has to run in the constructor.
            this.CreateConnectors();
        }

        private void CreateConnectors()
        {
            // Limits are 0..100, and the default 100 is what ActivatePID reads as true, so a new
            // block starts the controller at the down position.
            StartAtDownPosition = new PortConnector(this, (byte)Connectors.StartAtDownPosition,
                                               false, false,
                                               new PortConnectorValues(PortConnectorValueTypes.Boolean, 0, 0, 100));
            StartAtDownPosition.Value = 100;
            StartAtDownPosition.Send2Flash = true;
            StartAtDownPosition.CanChangeLimits = false;

            // Gains keep three decimals within -999..999 and their limits are fixed. The defaults
            // 1, 0.05 and 0 match the fallbacks used in ActivatePID.
            ParaP = new PortConnector(this, (byte)Connectors.ParaP,
                                               false, false,
                                               new PortConnectorValues(PortConnectorValueTypes.Number, 3, -999, 999));
            ParaP.Value = 1.0d;
            ParaP.Send2Flash = true;
            ParaP.CanChangeLimits = false;
            ParaP.IsImportantForLogic = true;

            ParaI = new PortConnector(this, (byte)Connectors.ParaI,
                                               false, false,
                                               new PortConnectorValues(PortConnectorValueTypes.Number, 3, -999, 999));
            ParaI.Value = 0.05d;
            ParaI.Send2Flash = true;
            ParaI.CanChangeLimits = false;
            ParaI.IsImportantForLogic = true;

            ParaD = new PortConnector(this, (byte)Connectors.ParaD,
                                               false, false,
                                               new PortConnectorValues(PortConnectorValueTypes.Number, 3, -999, 999));
            ParaD.Value = 0.0d;
            ParaD.Send2Flash = true;
            ParaD.CanChangeLimits = false;
            ParaD.IsImportantForLogic = true;

            // Compute rate in Hz with two decimals, limited to 0.01..1000, default 0.5. It is
            // copied into ComputeHz once PID2 exists and again on activation or change.
            Frequence = new PortConnector(this, (byte)Connectors.Frequence,
                                               false, false,
                                               new PortConnectorValues(PortConnectorValueTypes.Number, 2, 0.01, 1000));
            Frequence.Value = 0.5d;
            Frequence.Send2Flash = true;
            Frequence.CanChangeLimits = false;
            Frequence.IsImportantForLogic = true;

            // Same -100..100 range as Ventil, because it is the value Ventil takes when the
            // controller is disabled. GetVentil also returns it while Ventil is still empty.
            DownPos = new PortConnector(this, (byte)Connectors.DownPos,
                                               false, false,
                                               new PortConnectorValues(PortConnectorValueTypes.Number, 3, -100, 100));
            DownPos.Value = 0.0d;
            DownPos.Send2Flash = true;
            DownPos.CanChangeLimits = false;
            DownPos.IsImportantForLogic = true;


            // Measured input with one decimal in -50..200. Its Min and Max seed ProcessValueMin
            // and ProcessValueMax below, so it has to be created before them.
            Current = new PortConnector(this, (byte)Connectors.Current,
                                               true, false,
                                               new PortConnectorValues(PortConnectorValueTypes.Number, 1, -50, 200));
            Current.AlternateValueTypes = new PortConnectorValueTypes[] {PortConnectorValueTypes.Number };
            Current.CanChangeLimits = true;
            Current.SignalUnchangedValues = true;
            Current.AllowManySinkConnections = false;
            Current.SinkConnectionListRequired = true;
            Current.IsImportantForLogic = true;
            this.CanChangeConfig = false; // The config is fix


            // Target input, read through GetTarget, which is why ConnectorValueChanged does not
            // forward it.
            SollTemp = new PortConnector(this, (byte)Connectors.SollTemp,
                                               true, false,
                                               new PortConnectorValues(PortConnectorValueTypes.Number, 1, -50, 200));
            SollTemp.CanChangeLimits = true;
            SollTemp.IsImportantForLogic = true;

            // Half-width of the band around SollTemp, default 0. The band check in
            // ConnectorValueChanged is used only when this value passes HasValueGT0.
            Toleranz = new PortConnector(this, (byte)Connectors.Toleranz,
                                               false, false,
                                               new PortConnectorValues(PortConnectorValueTypes.Number, 1, 0, Int32.MaxValue));
            Toleranz.CanChangeLimits = true;
            Toleranz.Value = 0.0d;
            Toleranz.Send2Flash = true;

            // Controller output with no decimals in -100..100. It is written by SetOutput and
            // SetVentilPosition, and its Min and Max seed OutputMin and OutputMax.
            Ventil = new PortConnector(this, (byte)Connectors.Ventil,
                                               false, true,
                                               new PortConnectorValues(PortConnectorValueTypes.Number, 0, -100, 100));
            Ventil.CanChangeLimits = false;
            Ventil.SendImmediately = true; // Damit man auch bei Einschalten auf SPS den Ventilwert bekommt.


            // Defaults to Current's lower limit and reaches PID2 as PVMin. ProcessValueMax does
            // the same with the upper limit as PVMax.
            ProcessValueMin = new PortConnector(this, (byte)Connectors.ProcessValueMin,
                                               false, false,
                                               new PortConnectorValues(PortConnectorValueTypes.Number, 1, Int32.MinValue, Int32.MaxValue));
            ProcessValueMin.Value = this.Current.Min;
            ProcessValueMin.Send2Flash = true;
            ProcessValueMin.CanChangeLimits = false;
            ProcessValueMin.IsImportantForLogic = true;

            ProcessValueMax = new PortConnector(this, (byte)Connectors.ProcessValueMax,
                                               false, false,
                                               new PortConnectorValues(PortConnectorValueTypes.Number, 1, Int32.MinValue, Int32.MaxValue));
            ProcessValueMax.Value = this.Current.Max;
            ProcessValueMax.Send2Flash = true;
            ProcessValueMax.CanChangeLimits = false;
            ProcessValueMax.IsImportantForLogic = true;

            ProcessValueMin = new PortConnector(this, (byte)Connectors.ProcessValueMin,
                                               false, false,
                                               new PortConnectorValues(PortConnectorValueTypes.Number, 1, Int32.MinValue, Int32.MaxValue));
            ProcessValueMin.Value = Current.Min;
            ProcessValueMin.Send2Flash = true;
            ProcessValueMin.CanChangeLimits = false;
            ProcessValueMin.IsImportantForLogic = true;

            // OutputMin and OutputMax default to Ventil's limits and reach PID2 as OutMin and
            // OutMax.
            OutputMin = new PortConnector(this, (byte)Connectors.OutputMin,
                                               false, false,
                                               new PortConnectorValues(PortConnectorValueTypes.Number, 1, -100, 100));
            OutputMin.Value = Ventil.Min;
            OutputMin.Send2Flash = true;
            OutputMin.CanChangeLimits = false;
            OutputMin.IsImportantForLogic = true;

            OutputMax = new PortConnector(this, (byte)Connectors.OutputMax,
                                               false, false,
                                               new PortConnectorValues(PortConnectorValueTypes.Number, 1, -100, 100));
            OutputMax.Value = Ventil.Max;
            OutputMax.Send2Flash = true;
            OutputMax.CanChangeLimits = false;
            OutputMax.IsImportantForLogic = true;
            // Current is removed and appended at the end, so in ConnectorList it follows every
            // parameter connector, with Frequence first.
            this.ConnectorList.Remove(this.Current);
            this.ConnectorList.Add(this.Frequence); // die beeinflußen Frequenz des eigentlichen Previews.
            this.ConnectorList.Add(this.ParaP);
            this.ConnectorList.Add(this.ParaI);
            this.ConnectorList.Add(this.ParaD);
            this.ConnectorList.Add(this.ProcessValueMin);
            this.ConnectorList.Add(this.ProcessValueMax);
            this.ConnectorList.Add(this.OutputMin);
            this.ConnectorList.Add(this.OutputMax);
            this.ConnectorList.Add(this.DownPos);
            this.ConnectorList.Add(this.StartAtDownPosition);
            this.ConnectorList.Add(this.SollTemp);
            this.ConnectorList.Add(this.Toleranz);
            this.ConnectorList.Add(this.Ventil);
            this.ConnectorList.Add(this.Current);
            // For example, FBAddress 12 gives the name "PIDPort.LockObject12".
            this.LockObject = "PIDPort.LockObject" + this.FBAddress.ToString();
            // PID2 starts with the connector defaults assigned above. The four delegates let it
            // pull Current, SollTemp and the present output, and push a new output.
            _pid = new PID2(ParaP.Value.Value, ParaI.Value.Value, ParaD.Value.Value,
              ProcessValueMax.Value.Value, ProcessValueMin.Value.Value, OutputMax.Value.Value, OutputMin.Value.Value,
              this.GetCurrent, this.GetTarget, this.GetVentil, this.SetOutput);

            // ComputeHz is not a constructor argument, so it is set afterwards. ActivatePID sets
            // it again from Frequence.
            _pid.ComputeHz = Frequence.Value.Value;
        }

        /// <summary>
        /// Output callback; the controller's value is stored in Ventil without further limiting
        /// here.
        /// </summary>
        private void SetOutput(double pid_out)
        {
            Ventil.Value = pid_out;
        }

        /// <summary>
        /// An empty Current reaches the controller as NaN instead of a number.
        /// </summary>
        private double GetCurrent()
        {
            if (Current.Value.HasValue)
            {
                return Current.Value.Value;
            }

            return Double.NaN;
        }

        /// <summary>
        /// An empty SollTemp likewise reaches the controller as NaN.
        /// </summary>
        private double GetTarget()
        {
            if (SollTemp.Value.HasValue)
            {
                return SollTemp.Value.Value;
            }

            return Double.NaN;
        }

        /// <summary>
        /// Returns Ventil if set, otherwise DownPos, otherwise NaN. Before the first output this
        /// yields DownPos, which is 0 by default.
        /// </summary>
        private double GetVentil()
        {
            if (Ventil.Value.HasValue)
            {
                return Ventil.Value.Value;
            }

            if (DownPos.Value.HasValue)
            {
                return DownPos.Value.Value;
            }

            return Double.NaN;
        }

        /// <summary>
        /// Schema starts
        /// </summary>
        public override void SchemaStarted()
        {
            // Base start handling runs first, then the controller is loaded and, if Freigabe is
            // set, enabled.
            base.SchemaStarted();
            ActivatePID();
        }

        /// <summary>
        /// Stoppen des Funktionsblock
        /// </summary>
        public override void SchemaStopping()
        {
            // Base stop handling runs first, then the controller is disabled and Ventil parked.
            base.SchemaStopping();
            DeactivatePID();
        }

        /// <summary>
        /// Copies every connector value into _pid before enabling it, so settings changed while the
        /// controller was off also apply.
        /// </summary>
        private void ActivatePID()
        {
            double pg, ig, dg, pid_pvi, pid_pvu;
            double ofi, ofu;

            // Each empty parameter falls back to the constructor default: P 1, I 0.05, D 0, 0.5
            // Hz, output limits from Ventil, process limits from Current.
            if (ParaP.Value.HasValue)
            {
                pg = ParaP.Value.Value;
            }
            else
            {
                pg = 1;
            }
            if (ParaI.Value.HasValue)
            {
                ig = ParaI.Value.Value;
            }
            else
            {
                ig = 0.05;
            }
            if (ParaD.Value.HasValue)
            {
                dg = ParaD.Value.Value;
            }
            else
            {
                dg = 0;
            }

            if (Frequence.Value.HasValue)
            {
                _pid.ComputeHz = Frequence.Value.Value;
            }
            else
            {
                _pid.ComputeHz = 0.5;
            }

            if (OutputMin.Value.HasValue)
            {
                ofi = OutputMin.Value.Value;
            }
            else
            {
                ofi = Ventil.Min;
            }
            if (OutputMax.Value.HasValue)
            {
                ofu = OutputMax.Value.Value;
            }
            else
            {
                ofu = Ventil.Max;
            }

            if (ProcessValueMin.Value.HasValue)
            {
                pid_pvi = ProcessValueMin.Value.Value;
            }
            else
            {
                pid_pvi = this.Current.Min;
            }
            if (ProcessValueMax.Value.HasValue)
            {
                pid_pvu = ProcessValueMax.Value.Value;
            }
            else
            {
                pid_pvu = this.Current.Max;
            }

            _pid.PGain = pg;
            _pid.IGain = ig;
            _pid.DGain = dg;
            _pid.OutMin = ofi;
            _pid.OutMax = ofu;
            _pid.PVMin = pid_pvi;
            _pid.PVMax = pid_pvu;
            // Trace is refreshed on each activation, and also in OnFreigabeChanged.
            _pid.Trace = this.Trace;

            // Applied only when set: 100 gives true and any other value, for example 0, gives
            // false. An empty value keeps the previous setting.
            if (this.StartAtDownPosition.Value.HasValue)
            {
                _pid.StartAtDownPosition = this.StartAtDownPosition.Value.Value == 100 ? true : false;
            }

            // Without Freigabe the settings are loaded but the controller stays off.
            // OnFreigabeChanged calls this method again once Freigabe is set.
            if (this.FreigabeEuI)
            {
                _pid.Enable();
            }
        }



        /// <summary>
        /// PID deaktivieren und Ventil gemäß Parameter einstellen.
        /// </summary>
        private void DeactivatePID()
        {
            // The controller is disabled before the output is parked.
            _pid.Disable();
            SetVentilPosition();
        }

        private void SetVentilPosition()
        {
            // If DownPos is empty, Ventil keeps the last controller output.
            if (this.DownPos.Value.HasValue)
            {
                this.Ventil.Value = this.DownPos.Value;
                if (this.Trace) Lorralor.Assemble.Model.Communication.MsgMfc.SendTraceMessage(this, "Ventil auf DownPos.Value: '" + this.DownPos.Value.ToString() + "' gesetzt.");
            }
        }

        /// <summary>
        /// Ressourcen freigeben.
        /// </summary>
        public override void Dispose()
        {
            // The connectors are released first, then the controller is stopped and dropped, and
            // the base is disposed last.
            DisposeConnector(ref ParaP);
            DisposeConnector(ref ParaI);
            DisposeConnector(ref ParaD);
            DisposeConnector(ref DownPos);
            DisposeConnector(ref SollTemp);
            DisposeConnector(ref Ventil);
            DisposeConnector(ref Frequence);
            DisposeConnector(ref ProcessValueMax);
            DisposeConnector(ref ProcessValueMin);
            DisposeConnector(ref OutputMax);
            DisposeConnector(ref OutputMin);

            this._pid.Disable();
            // After this, ResetValues, ConnectorValueChanged and OnFreigabeChanged would
            // dereference a null controller.
            this._pid = null;

            base.Dispose(); // Einklinken bei den verursachenden
        }

        /// <summary>
        /// Setzt die Anschlüsse auf ihre Defaultwerte auf, bei
        /// Anschlußdialogen die Werte für StartUp und Working.
        /// Optional die LIst leeren. 
        /// Wird unter StartUp verwended und für Code!
        /// </summary>
        /// <param name="complete">True wenn die komplett resetet werden soll.</param>
        public override void ResetValues(bool complete)
        {
            base.ResetValues(complete);
            // Connector values are reset by the base first, then the controller's own state.
            _pid.Reset();
        }

        /// <summary>
        /// Handles the change of PropValues of a connector.
        /// </summary>
        /// <param name="connector">Changed connector.</param>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            // Uses the same lock name as OnFreigabeChanged. It is released in finally, and
            // exceptions are reported through SendCVCException and not rethrown.
            MonitorExt.Enter2(this.LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);
                // A change of Current decides whether the controller runs. Changes of the
                // parameter connectors are copied into the matching controller property, and other
                // connectors need no handling here.
                if (connector == Current)
                {
                    if (this.FreigabeEuI)
                    {
                        // The band check applies only with a usable Toleranz and both Current and
                        // SollTemp present; otherwise the else branch restarts a stopped
                        // controller.
                        if (this.Toleranz.Value.HasValueGT0 && Current.Value.HasValue && SollTemp.Value.HasValue)
                        {
                            // The bounds are inclusive. With SollTemp 180 and Toleranz 0.25 the
                            // band is 179.75..180.25: a Current of 180.1 disables the controller,
                            // and 180.5 enables it again if PIDOK is false and the schema is
                            // running.
                            if ((SollTemp.Value.Value + Toleranz.Value.Value) >= Current.Value.Value &&
                                (SollTemp.Value.Value - Toleranz.Value.Value) <= Current.Value.Value)
                            {
                                // Current value is within the tolerance of the target -> stop PID
                                _pid.Disable();
                            }
                            else if (!_pid.PIDOK && FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.IsRunning)
                            {
                                // When not yet activated, and the temperature difference is above the tolerance, AND the enable input is set -> restart PID
                                _pid.Enable();
                            }
                        }
                        else
                        {
                            // When not yet activated, and the enable input is set -> restart PID
                            if (!_pid.PIDOK && FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.IsRunning)
                            {
                                // Without a usable band, any Current update restarts a stopped
                                // controller while the schema runs and Freigabe is set.
                                _pid.Enable();
                            }
                        }
                    }
                }
                else if (connector == ParaP)
                {
                    // An empty value leaves the previous gain in the controller; the same holds
                    // for every forwarded parameter below.
                    if (ParaP.Value.HasValue)
                    {
                        _pid.PGain = ParaP.Value.Value;
                    }
                }
                else if (connector == ParaI)
                {
                    if (ParaI.Value.HasValue)
                    {
                        _pid.IGain = ParaI.Value.Value;
                    }
                }
                else if (connector == ParaD)
                {
                    if (ParaD.Value.HasValue)
                    {
                        _pid.DGain = ParaD.Value.Value;
                    }
                }
                else if (connector == Frequence)
                {
                    if (Frequence.Value.HasValue)
                    {
                        // A new frequency reaches the running controller at once, without
                        // re-activation.
                        _pid.ComputeHz = Frequence.Value.Value;
                    }
                }
                else if (connector == OutputMin)
                {
                    if (OutputMin.Value.HasValue)
                    {
                        _pid.OutMin = OutputMin.Value.Value;
                    }
                }
                else if (connector == OutputMax)
                {
                    if (OutputMax.Value.HasValue)
                    {
                        _pid.OutMax = OutputMax.Value.Value;
                    }
                }
                else if (connector == ProcessValueMin)
                {
                    if (ProcessValueMin.Value.HasValue)
                    {
                        _pid.PVMin = ProcessValueMin.Value.Value;
                    }
                }
                else if (connector == ProcessValueMax)
                {
                    if (ProcessValueMax.Value.HasValue)
                    {
                        _pid.PVMax = ProcessValueMax.Value.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(connector, ex);
            }
            finally
            {
                Monitor.Exit(this.LockObject);
            }
        }

        /// <summary>
        /// Enabling activates the controller only while the schema runs. Disabling always disables
        /// it and parks Ventil. There is no catch here, so exceptions propagate after the lock is
        /// released.
        /// </summary>
        public override void OnFreigabeChanged()
        {
            MonitorExt.Enter2(this.LockObject, this);
            try
            {
                if (FreigabeEuI)
                {
                    _pid.Trace = this.Trace;
                    if (this.FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.IsRunning)
                    {
                        ActivatePID();
                    }
                }
                else
                {
                    _pid.Trace = this.Trace;
                    DeactivatePID();
                }
            }
            finally
            {
                Monitor.Exit(this.LockObject);
            }
        }
        #endregion

        #region ISerialize Members

        /// <summary>
        /// Serialisierung
        /// </summary>
        /// <param name="serializer">Serializer</param>
        /// <param name="stream">Stream</param>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            int version = (int)this.SerializeVersion;
            // One version byte precedes the base data, and DeSerialize reads it back first.
            stream.WriteByte((byte)version);

            base.Serialize(serializer, stream);
        }

        /// <summary>
        /// De-Serialisierung
        /// </summary>
        /// <param name="serializer">serializer</param>
        /// <param name="stream">Stream</param>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte returns -1 at end of stream, which the cast turns into 255, so an empty
            // stream is rejected like any version other than 1.
            byte version = (byte)stream.ReadByte();
            if (version == 1)
            {
                base.DeSerialize(serializer, stream);
            }
            else
            {
                throw (new NotSupportedException("Packet version not supported: " + version.ToString()));
            }
        }

        #endregion
    }
}
