/*
 * Carries the fields of one request to the exchange service. Every property is a reference type or
 * nullable, so any field left unset stays null and Json.NET, under its default settings, writes it
 * as null.
 */
using PrilaRen.Drivers.Abstract;
using System;

namespace PrilaRen.Drivers.Entities
{
    public class JsonEntity : IJsonEntity
    {
        public string Id { get; set; }
        public string Pass { get; set; }
        public string Oib { get; set; }
        public string PJ { get; set; }
        public string SoftwareId { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string Container { get; set; }
        public bool? Headers { get; set; }
        public int? Type { get; set; }
        public string Query { get; set; }
        public string File { get; set; }
    }
}
