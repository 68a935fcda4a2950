/*
 * Request and result shapes for disabled devices. One request names a single device (id, host,
 * instance and test flag), another asks for the list for a host and instance, and each has a
 * result type; an error message type is included too. Every class has a public parameterless
 * constructor and settable properties, the shape System.Text.Json needs to serialize and
 * deserialize them.
 */
using MercatorApi;
using MercatorUi.Interfaces;
using PenguinServerMercatorInstance;
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MercatorPenguinServer.MultiMain
{
    public class MercatorEuRestApiClient
    {
        /// <summary>
        /// Shared by all callers; starts as null and holds the last error text.
        /// </summary>
        internal static string lastError = null;

        public class PenguinDisabledDeviceDescriptor
        {
            public PenguinDisabledDeviceDescriptor() { }
            public Guid Id { get; set; }

            public string Host { get; set; }

            public string Instance { get; set; }

            public bool Test { get; set; }
        }

        public class PenguinDisabledDeviceResult
        {
            public PenguinDisabledDeviceResult() { }
            public string Error { get; set; }

            public bool IsOk { get; set; }
        }

        public class PenguinListDisabledDevicesDescriptor
        {
            public PenguinListDisabledDevicesDescriptor() { }
            public string Host { get; set; }

            public string Instance { get; set; }
        }

        public class PenguinListDisabledDevicesResult
        {
            public PenguinListDisabledDevicesResult() { }
            public string Error { get; set; }

            /// <summary>
            /// Device ids come back as Guids, the same type as PenguinDisabledDeviceDescriptor.Id.
            /// </summary>
            public List<Guid> Result { get; set; }
        }

        public class Error
        {
            public Error() { }
            public string Message { get; set; }
        }        
    }

}
