/*
 * Contract for getting the main server address as a Uri.
 */
using System;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.EntityStorage
{
    public interface IBizEndpointProvider
    {
        Uri GetMainServerAddress();
    }
}
