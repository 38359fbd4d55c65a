using System;
using System.Formats.Asn1;
using System.Net.Http;
using System.Security.Cryptography;

// The two calls Link.cs makes that .NET Framework 4.8 lacks (Mono's RSA has the second, but throws).
static class Compat {
    public static HttpResponseMessage Send(this HttpClient h, HttpRequestMessage req) {
        return h.SendAsync(req).GetAwaiter().GetResult();
    }

    // SubjectPublicKeyInfo ::= SEQUENCE { algorithm SEQUENCE, subjectPublicKey BIT STRING },
    // whose bits are RSAPublicKey ::= SEQUENCE { modulus INTEGER, publicExponent INTEGER }.
    public static void ImportSubjectPublicKeyInfo(this RSA rsa, byte[] source, out int bytesRead) {
        var der = new AsnReader(source, AsnEncodingRules.DER);
        bytesRead = der.PeekEncodedValue().Length;
        var spki = der.ReadSequence();
        spki.ReadSequence();
        var key = new AsnReader(spki.ReadBitString(out _), AsnEncodingRules.DER).ReadSequence();
        byte[] modulus = key.ReadIntegerBytes().ToArray();
        if (modulus.Length > 1 && modulus[0] == 0) modulus = modulus.AsSpan(1).ToArray();
        rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = key.ReadIntegerBytes().ToArray() });
    }
}
