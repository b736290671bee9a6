/*
 * Signals that the product brand cannot be resolved; deriving from InvalidOperationException lets
 * handlers for that type catch it as well.
 */
using System;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project
{
    public sealed class BrandDetectionException : InvalidOperationException
    {
        public BrandDetectionException(string message, Exception innerException = null)
            : base(message, innerException) { }
    }
}
