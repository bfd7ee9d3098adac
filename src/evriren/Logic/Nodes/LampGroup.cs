/*
 * Turns a logic node's inputs into JSON state updates for a lamp group: an outlet choice, an
 * on/off switch and intensity, red, green, blue and white percentages. Each input's ValueSet
 * handler builds a fresh JObject with one or two fields and passes it to SendCommand. SendCommand
 * adds the deviceId and a sub-id derived from the selected outlet, then sends the message through
 * the inherited smartBridge. Startup and Execute are empty, so messages go out only when input
 * values are set.
 */
using System;
using LogicModule.Nodes.Helpers;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SuperSocket.ClientEngine;
using WebSocket4Net;

namespace evriren.Logic.Nodes
{
    /// <summary>
    /// Each member is a distinct bit, so values combine with OR: R|G|B|W|I = 1+2+4+8+16 = 31, the
    /// mask the On handler sends.
    /// </summary>
    [Flags]
    public enum LampFlags
    {
        R = 1,
        G = 2,
        B = 4,
        W = 8,
        I = 16,
        Instant = 32
    }

    public class LightGroup : MeshDevice
    {
    #region Parameters and Inputs
        [Parameter]
        public EnumValueObject LZInput { get; private set; }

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
        #endregion

        public LightGroup(INodeContext context)
            : base(context)
        {
            context.ThrowIfNull("context");

            MeshIdInput.Name = "Hub ID";

            IsReachableOutput = null;

            // SendCommand matches these exact strings, so renaming an entry here without changing
            // its switch makes every command for that outlet drop silently.
            var entries = new[] { "Outlet 1", "Outlet 2", "Outlet 3", "All outlets", "Entire garden" };
            LZInput = typeService.CreateEnum("Outlet", "Outlet", entries);
            On = typeService.CreateBool("BOOL", "On/Off", false);
            I = typeService.CreateDouble("PERCENT", "Intensity", 0);
            // Each percent input is limited to 0..100, and its handler scales it to 0..255.
            I.MinValue = 0;
            I.MaxValue = 100;
            R = typeService.CreateDouble("PERCENT", "Red", 0);
            R.MinValue = 0;
            R.MaxValue = 100;
            G = typeService.CreateDouble("PERCENT", "Green", 0);
            G.MinValue = 0;
            G.MaxValue = 100;
            B = typeService.CreateDouble("PERCENT", "Blue", 0);
            B.MinValue = 0;
            B.MaxValue = 100;
            W = typeService.CreateDouble("PERCENT", "White", 0);
            W.MinValue = 0;
            W.MaxValue = 100;

            On.ValueSet += (e, _) =>
            {
                // A set that leaves the input without a value sends nothing.
                if (!On.HasValue) return;
                JObject doc = new JObject();
                int onMask = On.Value ? 31 : 0;
                int offMask = On.Value ? 0 : (int)LampFlags.I;
                doc.Add("turnTemporarilyOnMask", onMask);
                doc.Add("turnTemporarilyOffMask", offMask);
                SendCommand(doc);
            };

            I.ValueSet += (e, _) =>
            {
                if (!I.HasValue) return;
                JObject doc = new JObject();
                // Percent is scaled to a byte with Math.Round's default round-half-to-even: 50
                // gives 127.5, which becomes 128, and 100 gives 255.
                doc.Add("intensity", (int)Math.Round(I.Value * 255 / 100));
                SendCommand(doc);
            };

            R.ValueSet += (e, _) =>
            {
                if (!R.HasValue) return;
                JObject doc = new JObject();
                doc.Add("red", (int)Math.Round(R.Value * 255 / 100));
                SendCommand(doc);
            };

            G.ValueSet += (e, _) =>
            {
                if (!G.HasValue) return;
                JObject doc = new JObject();
                doc.Add("green", (int)Math.Round(G.Value * 255 / 100));
                SendCommand(doc);
            };

            B.ValueSet += (e, _) =>
            {
                if (!B.HasValue) return;
                JObject doc = new JObject();
                doc.Add("blue", (int)Math.Round(B.Value * 255 / 100));
                SendCommand(doc);
            };

            W.ValueSet += (e, _) =>
            {
                if (!W.HasValue) return;
                JObject doc = new JObject();
                doc.Add("white", (int)Math.Round(W.Value * 255 / 100));
                SendCommand(doc);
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
            int subId;
            // An unset or unknown outlet hits the default case and returns before anything is
            // sent.
            switch (LZInput.Value)
            {
                case "Outlet 1": subId = 0; break;
                case "Outlet 2": subId = 1; break;
                case "Outlet 3": subId = 2; break;
                case "All outlets": subId = 254; break;
                case "Entire garden": subId = 255; break;
                default: return;
            }

            // Each handler passes a new JObject, so these keys are never already present;
            // JObject.Add throws on a duplicate property name.
            doc.Add("deviceId", MeshID);
            doc.Add("subId", subId);
            // If no bridge is available, the command is discarded without an error.
            if (!smartBridge.IsNull())
                smartBridge.Send("pribevio.smartLampGroup.state.update", doc);
        }

    }
}
