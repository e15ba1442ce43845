/*
 * Checks a binary against an RSA public key from the command line. It prints the key's modulus
 * size and exponent when the PEM is readable, then runs the verifier and returns exit code 0 on
 * success and 1 otherwise.
 */
using System;
using System.Numerics;

namespace NrBinVerify.Example
{
  internal static class Program
  {
    private static int Main(string[] args)
    {
      if (args.Length != 2)
      {
        Console.Error.WriteLine("usage: dotnet run --project example -- <key.pem> <binary>");
        return 2;
      }

      // Read returns nulls for a missing key file. The verifier still runs and reports that
      // failure itself.
      var (modulus, exponent) = RsaPemModExp.Read(args[0]);
      if (modulus != null)
      {
        Console.WriteLine($"key: {new BigInteger(modulus, true, true).GetBitLength()}-bit modulus, exponent {new BigInteger(exponent, true, true)}");
      }

      BIN_VERIFY_RES result = new Verifier(args[0], true).BinaryVerify(args[1]);
      Console.WriteLine(result);
      return result == BIN_VERIFY_RES.SUCCESS ? 0 : 1;
    }
  }
}
