/*
 * Links three on/off outlets of a hub to the device through the bridge. Each outlet input change
 * is cached in InputBuffer and sent as a light-zone update, and it starts a 5-second one-shot
 * timer. States reported by the device arrive through Update and ParseLightZoneUpdated and are
 * stored in OutputBuffer. UpdateOutputs copies OutputBuffer to the status outputs and to
 * InputBuffer, but only when no timer is pending, so reports that arrive during the window are
 * applied when the timer fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using LogicModule.Nodes.Helpers;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;

namespace evriren.Logic.Nodes
{
    public class Hub : MeshDevice
    {
        [Input(IsRequired = false, IsInput = true)]
        public IList<BoolValueObject> Inputs { get; private set; }

        [Output]
        public IList<BoolValueObject> Outputs { get; private set; }

        /// <summary>
        /// Last value taken from each outlet input. UpdateOutputs also overwrites it with the
        /// reported state, so a later input equal to that state is not sent again.
        /// </summary>
        private IList<bool> InputBuffer;
        /// <summary>
        /// Last state the device reported for each outlet. It is written only by
        /// ParseLightZoneUpdated.
        /// </summary>
        private IList<bool> OutputBuffer;
        /// <summary>
        /// Not null while an output refresh is pending. UpdateOutputs uses it as the signal to hold
        /// off.
        /// </summary>
        private Timer OutputBufferTimer;

        public Hub(INodeContext context)
            : base(context)
        {

            context.ThrowIfNull("context");

            MeshIdInput.Name = "Hub ID"; // Override device name for better reading

            Inputs = new List<BoolValueObject>();
            Outputs = new List<BoolValueObject>();

            OutputBuffer = new List<Boolean>();
            InputBuffer = new List<Boolean>();

            // Builds the three outlets. Inputs, Outputs, InputBuffer and OutputBuffer are parallel
            // lists indexed 0 to 2.
            for (int index = 0; index < 3; index++)
            {
                BoolValueObject input = typeService.CreateBool("BOOL", "Outlet " + (index + 1), false);
                BoolValueObject output = typeService.CreateBool("BOOL", "Outlet " + (index + 1) + " status");

                Inputs.Add(input);
                Outputs.Add(output);

                OutputBuffer.Add(false);
                InputBuffer.Add(false);

                // A for-loop variable is shared by every iteration. Without this per-iteration
                // copy, every handler would see index 3 after the loop ends.
                int outletId = index;

                input.ValueSet += (e, v) =>
                {
                    // Changing to new state
                    if (!input.HasValue)
                        return;
                    // Setting the same value twice sends only one update. Because the buffer
                    // starts at false, a first input of false is not sent.
                    if (InputBuffer[outletId] == input.Value)
                        return;

                    // Cache input state
                    InputBuffer[outletId] = input.Value;
                    
                    ScheduleUpdateOutputs();

                    var content = new {
                        meshId = MeshID,
                        outletId = outletId,
                        lampState = input.Value ? 1 : 0
                    };

                    // With no bridge the update is dropped, but the cache and the timer have
                    // already been updated.
                    if (!this.smartBridge.IsNull())
                        this.smartBridge.Send("pribevio.lightZone.update", content);
                };
            }
        }

        public override void Startup()
        {
        }

        public override void Execute()
        {
        }

        private void ScheduleUpdateOutputs()
        {
            // Ensure all data is in from web socket to get in correct state. In case multiple values are changed scheduled the update in 5 seconds.

            var timer = OutputBufferTimer;
            // The timer is created without a due time. The Change call below is what arms it.
            if (timer.IsNull ())
            {
                OutputBufferTimer = timer = new Timer(UpdateOutputsTimerExpired);
            }

            // Each call restarts a one-shot 5000 ms countdown. For example, changes at 0 s and 3 s
            // give a single refresh at 8 s.
            timer.Change(5000, Timeout.Infinite);
        }

        private void UpdateOutputsTimerExpired(object state)
        {
            // The field must be cleared first, or the guard in UpdateOutputs would return
            // immediately.
            OutputBufferTimer = null;
            UpdateOutputs();
        }

        private void UpdateOutputs()
        {
            // While a refresh is pending, reported states only land in OutputBuffer.
            if (!OutputBufferTimer.IsNull())
                return;

            for (var outputId = 0; outputId < Outputs.Count; outputId++)
            {
                // An outlet is written when its output was never set or when either the input
                // cache or the output differs from the reported state. For example, if the input
                // is set to true and the device reports 0, both the cache and the output return to
                // false when the timer fires.
                if (!Outputs[outputId].HasValue
                    || ( InputBuffer[outputId] != OutputBuffer[outputId] )
                    || (Outputs[outputId].Value != OutputBuffer[outputId]))
                {
                    InputBuffer[outputId] = OutputBuffer[outputId];
                    Outputs[outputId].Value = OutputBuffer[outputId];
                }
            }
        }

        public void ParseLightZoneUpdated(LightzoneUpdate update)
        {
            // An index equal to or above the outlet count (3) throws. In that case the buffer and
            // the outputs stay unchanged.
            if (update.outputId >= Inputs.Count)
            {
                throw new Exception("update.outputId out of range");
            }

            // Any positive state counts as on.
            OutputBuffer[update.outputId] = update.outputState > 0;

            UpdateOutputs();
        }

        public void Update(TransformerUpdated transformerUpdated)
        {
            // Reachability is set before the zones are parsed, so an exception from one zone
            // leaves reachability updated but stops the zones after it.
            this.IsReachableOutput.Value = transformerUpdated.isReachable;

            foreach (var lightZone in transformerUpdated.lightZones)
                ParseLightZoneUpdated(lightZone);
        }
    }
}
