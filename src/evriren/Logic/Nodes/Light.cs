/*
 * Controls a lamp through the bridge, with on/off, intensity and red, green, blue and white
 * inputs, and it publishes the lamp's reported state on matching status outputs. Each input change
 * is cached, turned into a command and sent, and it starts a 10-second one-shot timer. Reports
 * arrive through Update or Parse, are converted to percent and stored in the output buffers.
 * UpdateOutputs publishes them and syncs the input caches, but it does nothing while the timer is
 * pending, so local changes are not overwritten by reports from just before they took effect.
 */
using System;
using System.Threading;
using System.Linq;
using Newtonsoft.Json.Linq;
using LogicModule.Nodes.Helpers;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;

namespace evriren.Logic.Nodes
{
    public class Light : MeshDevice
    {
        [Input(IsRequired = false, IsInput = true)]
        public BoolValueObject On { get; private set; }

        [Input(IsRequired = false, IsInput = true)]
        public DoubleValueObject I { get; private set; }

        [Input(IsRequired = false, IsInput = true)]
        public DoubleValueObject R { get; private set; }

        [Input(IsRequired = false, IsInput = true)]
        public DoubleValueObject G { get; private set; }

        [Input(IsRequired = false, IsInput = true)]
        public DoubleValueObject B { get; private set; }

        [Input(IsRequired = false, IsInput = true)]
        public DoubleValueObject W { get; private set; }

        [Output()]
        public BoolValueObject OnOutput { get; private set; }

        [Output()]
        public DoubleValueObject IOutput { get; private set; }

        [Output()]
        public DoubleValueObject ROutput { get; private set; }

        [Output()]
        public DoubleValueObject GOutput { get; private set; }

        [Output()]
        public DoubleValueObject BOutput { get; private set; }

        [Output()]
        public DoubleValueObject WOutput { get; private set; }

        /// <summary>
        /// Last value taken from each input. Since they start at false and 0, a first input of
        /// false or 0 counts as unchanged and sends nothing.
        /// </summary>
        private bool OnInputBuffer;
        private double IInputBuffer;
        private double RInputBuffer;
        private double GInputBuffer;
        private double BInputBuffer;
        private double WInputBuffer;

        /// <summary>
        /// Latest lamp state in percent, written by Parse and published by UpdateOutputs.
        /// </summary>
        private bool OnOutputBuffer;
        private double IOutputBuffer;
        private double ROutputBuffer;
        private double GOutputBuffer;
        private double BOutputBuffer;
        private double WOutputBuffer;
        /// <summary>
        /// Not null while a refresh is pending. UpdateOutputs checks it to hold off.
        /// </summary>
        private Timer OutputBufferTimer;

        public Light(INodeContext context)
            : base(context)
        {

            context.ThrowIfNull("context");

            MeshIdInput.Name = "Lamp ID"; // Override device name for better reading

            On = this.typeService.CreateBool("BOOL", "On/Off", false);
            I = this.typeService.CreateDouble("PERCENT", "Intensity", 0.0);
            // Every level input uses 0 to 100 percent, which the handlers scale to 0 to 255.
            I.MinValue = 0.0;
            I.MaxValue = 100.0;
            R = this.typeService.CreateDouble("PERCENT", "Red", 0.0);
            R.MinValue = 0.0;
            R.MaxValue = 100.0;
            G = this.typeService.CreateDouble("PERCENT", "Green", 0.0);
            G.MinValue = 0.0;
            G.MaxValue = 100.0;
            B = this.typeService.CreateDouble("PERCENT", "Blue", 0.0);
            B.MinValue = 0.0;
            B.MaxValue = 100.0;
            W = this.typeService.CreateDouble("PERCENT", "White", 0.0);
            W.MinValue = 0.0;
            W.MaxValue = 100.0;
            
            OnOutput = typeService.CreateBool("BOOL", "On/Off status");
            IOutput = typeService.CreateDouble("PERCENT", "Intensity status");
            ROutput = typeService.CreateDouble("PERCENT", "Red status");
            GOutput = typeService.CreateDouble("PERCENT", "Green status");
            BOutput = typeService.CreateDouble("PERCENT", "Blue status");
            WOutput = typeService.CreateDouble("PERCENT", "White status");


            On.ValueSet += (e, v) =>
            {
                // Changing to new state
                if (!On.HasValue)
                    return;
                // Only a real change produces a command.
                if (OnInputBuffer == On.Value)
                    return;

                OnInputBuffer = On.Value;

                var deviceDoc = new JObject();

                // On sets five bits in the on mask and clears nothing. Off sets the LampFlags.I bit
                // in the off mask, which Parse reads to decide the on/off status.
                int flagsOn, flagsOff;

                if (On.Value)
                {
                    flagsOn = 31;
                    flagsOff = 0;
                }
                else
                {
                    flagsOn = 0;
                    flagsOff = (int)LampFlags.I;
                }

                // Both masks go into every on/off command. SendCommand then adds deviceId.
                deviceDoc.Add("turnTemporarilyOnMask", flagsOn);
                deviceDoc.Add("turnTemporarilyOffMask", flagsOff);

                this.SendCommand(deviceDoc);

                ScheduleUpdateOutputs();
            };

            I.ValueSet += (e, v) =>
            {
                // Changing to new state
                if (!I.HasValue)
                    return;
                if (IInputBuffer == I.Value)
                    return;

                IInputBuffer = I.Value;


                var deviceDoc = new JObject();

                // Percent is scaled to 0 to 255 with Math.Round, which rounds halves to even. For
                // example, 50 gives 127.5, which becomes 128, and 100 gives 255.
                deviceDoc.Add("intensity",(int)Math.Round( I.Value *255.0/100.0));

                this.SendCommand(deviceDoc);
                ScheduleUpdateOutputs();
            };

            R.ValueSet += (e, v) =>
            {
                // Changing to new state
                if (!R.HasValue)
                    return;
                if (RInputBuffer == R.Value)
                    return;

                RInputBuffer = R.Value;

                var deviceDoc = new JObject();

                // Uses the same percent-to-byte scaling as intensity. The red, green, blue and
                // white handlers differ only in the field name.
                deviceDoc.Add("red", (int)Math.Round(R.Value * 255.0 / 100.0));

                this.SendCommand(deviceDoc);
                ScheduleUpdateOutputs();
            };

            G.ValueSet += (e, v) =>
            {
                // Changing to new state
                if (!G.HasValue)
                    return;
                if (GInputBuffer == G.Value)
                    return;

                GInputBuffer = G.Value;

                var deviceDoc = new JObject();

                deviceDoc.Add("green", (int)Math.Round(G.Value * 255.0 / 100.0));

                this.SendCommand(deviceDoc);
                ScheduleUpdateOutputs();
            };

            B.ValueSet += (e, v) =>
            {
                // Changing to new state
                if (!B.HasValue)
                    return;
                if (BInputBuffer == B.Value)
                    return;

                BInputBuffer = B.Value;

                var deviceDoc = new JObject();

                deviceDoc.Add("blue", (int)Math.Round(B.Value * 255.0 / 100.0));

                this.SendCommand(deviceDoc);
                ScheduleUpdateOutputs();
            };

            W.ValueSet += (e, v) =>
            {
                // Changing to new state
                if (!W.HasValue)
                    return;
                if (WInputBuffer == W.Value)
                    return;

                WInputBuffer = W.Value;

                var deviceDoc = new JObject();

                deviceDoc.Add("white", (int)Math.Round(W.Value * 255.0 / 100.0));

                this.SendCommand(deviceDoc);
                ScheduleUpdateOutputs();
            };
        }

        public override void Startup()
        {
        }

        public override void Execute()
        {
        }

        private void SendCommand(JObject doc)
        {
            // Every command gets deviceId. The caller must not have added it already, because
            // JObject.Add throws when a property already exists.
            doc.Add("deviceId", this.MeshID);

            // With no bridge the command is dropped, but the caller still schedules the refresh.
            if (!this.smartBridge.IsNull())
                this.smartBridge.Send("pribevio.smartLamp.state.update", doc);
        }


        private void ScheduleUpdateOutputs()
        {
            // Ensure all data is in from web socket to get in correct state. In case multiple values are changed scheduled the update in 10 seconds.

            var timer = OutputBufferTimer;
            if (timer.IsNull())
            {
                OutputBufferTimer = timer = new Timer(UpdateOutputsTimerExpired);
            }

            // Each change restarts the 10000 ms countdown, so a burst of changes leads to one
            // refresh, 10 s after the last change.
            timer.Change(10000, Timeout.Infinite);
        }

        private void UpdateOutputsTimerExpired(object state)
        {
            // The field is cleared before UpdateOutputs so its guard passes.
            OutputBufferTimer = null;
            UpdateOutputs();
        }

        private void UpdateOutputs()
        {
            // While a change is pending, reports only update the buffers.
            if (!OutputBufferTimer.IsNull())
                return;

            // Each channel is written when its output was never set or when the output or the
            // input cache differs from the report. The same rule is repeated for all six channels.
            if (!OnOutput.HasValue
                || (OnOutput.Value != OnOutputBuffer)
                || OnInputBuffer != OnOutputBuffer)
            {
                // The input cache is reset to the reported value, so sending the value that was
                // last requested again will produce a command.
                OnInputBuffer = OnOutputBuffer;
                OnOutput.Value = OnOutputBuffer;
            }

            if (!IOutput.HasValue
                || (IOutput.Value != IOutputBuffer)
                || IInputBuffer != IOutputBuffer)
            {
                IInputBuffer = IOutputBuffer;
                IOutput.Value = IOutputBuffer;
            }

            if (!ROutput.HasValue
                || (ROutput.Value != ROutputBuffer)
                || RInputBuffer != ROutputBuffer)
            {
                RInputBuffer = ROutputBuffer;
                ROutput.Value = ROutputBuffer;
            }


            if (!GOutput.HasValue
                || (GOutput.Value != GOutputBuffer)
                || GInputBuffer != GOutputBuffer)
            {
                GInputBuffer = GOutputBuffer;
                GOutput.Value = GOutputBuffer;
            }


            if (!BOutput.HasValue
                || (BOutput.Value != BOutputBuffer)
                || BInputBuffer != BOutputBuffer)
            {
                BInputBuffer = BOutputBuffer;
                BOutput.Value = BOutputBuffer;
            }


            if (!WOutput.HasValue
                || (WOutput.Value != WOutputBuffer)
                || WInputBuffer != WOutputBuffer)
            {
                WInputBuffer = WOutputBuffer;
                WOutput.Value = WOutputBuffer;
            }
        }


        /// <summary>
        /// Copies the fields Parse needs, isReachable included.
        /// </summary>
        public void Update(SmartLampUpdated smartLampUpdated)
        {

            // Builds the state record from the full update and then handles it like a direct state
            // report.
            SmartLampStateUpdate smartLampStateUpdated = new SmartLampStateUpdate();
            smartLampStateUpdated.red = smartLampUpdated.red;
            smartLampStateUpdated.green = smartLampUpdated.green;
            smartLampStateUpdated.blue = smartLampUpdated.blue;
            smartLampStateUpdated.white = smartLampUpdated.white;
            smartLampStateUpdated.intensity = smartLampUpdated.intensity;
            smartLampStateUpdated.temporarilyOffMask = smartLampUpdated.temporarilyOffMask;
            smartLampStateUpdated.isReachable = smartLampUpdated.isReachable;


            this.Parse(smartLampStateUpdated);
        }

        public void Parse(SmartLampStateUpdate smartLampsStateUpdate)
        {
            // Each channel bit set in this mask forces that channel's status to 0, whatever level
            // was reported.
            var flags = smartLampsStateUpdate.temporarilyOffMask;

            if ((flags & LampFlags.R) != 0)
            {
                ROutputBuffer = 0;
            }
            else
            {
                // 0 to 255 is scaled back to a whole percent. For example, 128 gives 50.196, which
                // becomes 50. Because of rounding, a requested 33 percent sends 84 and is reported
                // back as 33.
                ROutputBuffer =Math.Round(smartLampsStateUpdate.red * 100.0 / 255.0);
            }

            if ((flags & LampFlags.G) != 0)
            {
                GOutputBuffer = 0;
            }
            else
            {
                GOutputBuffer = Math.Round(smartLampsStateUpdate.green * 100.0 / 255.0);
            }

            if ((flags & LampFlags.B) != 0)
            {
                BOutputBuffer = 0;
            }
            else
            {
                BOutputBuffer = Math.Round(smartLampsStateUpdate.blue * 100.0 / 255.0);
            }

            if ((flags & LampFlags.W) != 0)
            {
                WOutputBuffer = 0;
            }
            else
            {
                WOutputBuffer = Math.Round(smartLampsStateUpdate.white * 100.0 / 255.0);
            }

            // Intensity is never masked, so its status keeps the reported level even when the lamp
            // is off.
            IOutputBuffer = Math.Round(smartLampsStateUpdate.intensity * 100.0 / 255.0);

            // On/off depends only on the LampFlags.I bit of the off mask.
            if ((flags & LampFlags.I) != 0)
            {
                OnOutputBuffer = false;
            }
            else
            {
                OnOutputBuffer = true;
            }

            // Reachability is published at once and is not held back by the pending timer.
            IsReachableOutput.Value = smartLampsStateUpdate.isReachable;

            // The buffered channels are published now, or when the timer expires if a change is
            // pending.
            UpdateOutputs();
        }
    }
}
