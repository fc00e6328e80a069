/*
 * Carries the phones found by a connection scan in a reply whose code is Ok. The
 * serialization-only constructor leaves Phones null, and so does a null list passed to the other
 * constructor.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Responses
{
    [ProtoContract]
    public class ConnectionScanRep : InteropReply
    {
        [ProtoMember(1)]
        public readonly List<PhoneDefinition> Phones;

        public ConnectionScanRep(List<PhoneDefinition> phones) : base(true)
        {
            Phones = phones;
        }

        [Obsolete("Serialization only", true)]
        public ConnectionScanRep() {}
    }
}
