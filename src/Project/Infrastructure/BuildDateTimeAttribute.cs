/*
 * Assembly attribute storing a build date string; every BuildDateTime read parses it again with
 * the exact day.month.year format and throws FormatException on any other format.
 */
namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project.Infrastructure
{
    using System;
    using System.Globalization;

    [AttributeUsage(AttributeTargets.Assembly)]
    internal sealed class BuildDateTimeAttribute : Attribute
    {
        private readonly string date;

        public BuildDateTimeAttribute(string buildDateTime)
        {
            date = buildDateTime;
        }

        public DateTime BuildDateTime => DateTime.ParseExact(date, "dd.MM.yyyy", new CultureInfo("en-US"));
    }
}
