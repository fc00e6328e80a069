/*
 * A request the other side is asked to carry out. It currently supports only launching an app,
 * identified by an int.
 */
using System;

namespace NORRARO.WebAPI.Contracts.DTO.RPC
{
    public class ReverseAPICall
    {
        public enum ReverseAPICallType
        {
            LaunchApp
        }

        public object Data { get; private set; }

        public ReverseAPICall(ReverseAPICallType type, object data = null)
        {
            Data = data;
            // For LaunchApp, data that is missing or not a boxed int throws, so no instance is
            // returned. The type itself is not stored.
            if (type == ReverseAPICallType.LaunchApp && !(data is int))
                throw new ArgumentException("Data must be int.");
        }
    }
}
