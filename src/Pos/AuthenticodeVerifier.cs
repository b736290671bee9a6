/*
 * Reports whether a file carries an Authenticode signature by trying to read its signing
 * certificate, treating any exception as unsigned.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.LoyaltyPosAssistant.Interfaces;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos;

public sealed class AuthenticodeVerifier : IAuthenticodeVerifier
{
	public bool HasAuthenticodeSignature(string filePath)
	{
		try
		{
			X509Certificate.CreateFromSignedFile(filePath);
			return true;
		}
		catch
		{
			return false;
		}
	}
}
