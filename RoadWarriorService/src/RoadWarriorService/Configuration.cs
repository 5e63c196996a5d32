using System;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace RoadWarriorServiceWCF
{
  /// <summary>
  /// Represents the Buddy settings to be written to an OVPN config file in order to establish a connection to
  /// the server.
  /// Implements the <see cref="System.Object" />
  /// </summary>
  /// <seealso cref="System.Object" />
  /// <remarks>
  /// Some of the methods in the class may leverage its configuration to generate and/or write items to disk.
  /// Items written to disk will be written to the ProgramData folder.
  /// </remarks>
  class Configuration
  {
    #region Methods

    /// <summary>
    /// connections must hold at least one entry, because GenerateOvpnConfigFile reads index 0 for
    /// its global values.
    /// </summary>
    internal static List<string> GenerateOvpnConfig(TokenInfo token, List<ConnectionInfo> connections, List<AlgorithmInfo> algorithms)
    {
      string filename = GenerateOvpnConfigFile(token.IDs.ProfileID + ".ovpn", connections, algorithms);

      // The path is quoted, so a ProgramData path containing spaces stays one argument when the
      // arguments are joined.
      List<string> output = new List<string>
      {
        "--config \"" + filename + "\""
      };
      output.AddRange(GenerateOvpnInlineConfig(token));
      return output;
    }

    /// <summary>
    /// Generates the ovpn inline configuration.
    /// </summary>
    /// <returns>List&lt;System.String&gt;.</returns>
    internal static List<string> GenerateOvpnInlineConfig(TokenInfo token)
    {
      return new List<string>
            {
                "--ca \"" + GetIXREVIOPath("ca.crt") + "\"",
                "--cert \"" + GetIXREVIOPath("cert.crt") + "\"",
                "--key-inline \"" + token.KeyPEM.Replace("\\r\\n", "\\n") + "\"",
                "--roadwarrior-algorithm-path \"" + token.AlgorithmsPath + "\""
            };
    }

    /// <summary>
    /// Generates the ovpn configuration file.
    /// </summary>
    /// <param name="filename">The filename of the file to generate.</param>
    /// <param name="connections">The list of connections.</param>
    /// <param name="algorithms">The supported algorithms.</param>
    /// <returns>The full path to the configuration file</returns>
    internal static string GenerateOvpnConfigFile(string filename, List<ConnectionInfo> connections, List<AlgorithmInfo> algorithms)
    {
      string fullFileName = GetIXREVIOPath(filename);

      // Opened with append set to false, so an earlier file of the same name is overwritten.
      StreamWriter writer = new StreamWriter(fullFileName, false);

      // write the common settings to the control channel
      writer.WriteLine("client");
      writer.WriteLine("dev tun");
      writer.WriteLine("ip-win32 dynamic 0");
      writer.WriteLine("float");
      writer.WriteLine("resolv-retry 10");
      writer.WriteLine("persist-key");
      writer.WriteLine("persist-tun");
      writer.WriteLine("remote-cert-tls server");
      writer.WriteLine("ping-exit 1200");
      writer.WriteLine("pull");
      writer.WriteLine("route-delay 2");
      writer.WriteLine("auth-nocache");
      writer.WriteLine("block-outside-dns");
      writer.WriteLine("register-dns");

      //This value is global to the RW instance, so we'll just use the first connection.
      writer.WriteLine("server-poll-timeout " + connections[0].ServerPollTimeout);
      writer.WriteLine("connect-retry " + connections[0].RetryWaitTimeout);
      writer.WriteLine("connect-retry-max " + connections[0].MaxConnectionRetry);
      writer.WriteLine("passtos");

      // The algorithms are joined in their string form, separated by ':'.
      string algorithmList = string.Join(":", algorithms);

      // Keeps the list under 255 characters, cut back to the last whole name. Example: a
      // 300-character list is first cut to 254 characters, then everything from its last ':' is
      // removed, so no name is left half written. If the first 254 characters contain no ':', all
      // 254 are kept.
      if (algorithmList.Length >= 255)
      {
        algorithmList = algorithmList.Substring(0, 254);

        if (algorithmList.LastIndexOf(':') != -1)
        {
          algorithmList = algorithmList.Remove(algorithmList.LastIndexOf(':'));
        }
      }

      writer.WriteLine("data-ciphers " + algorithmList);

      // write each connection setting to the control channel
      foreach (ConnectionInfo conn in connections)
      {
        // start the client connection setting
        writer.WriteLine("<connection>");
        if (conn.ProtocolIsTcp)
        {
          writer.WriteLine("proto tcp-client");
        }
        else
        {
          writer.WriteLine("proto udp");
        }
        writer.WriteLine("server-poll-timeout " + conn.ServerPollTimeout);
        writer.WriteLine("connect-retry " + conn.RetryWaitTimeout);
        writer.WriteLine("connect-retry-max " + conn.MaxConnectionRetry);
        writer.WriteLine("remote " + conn.GatewayAddress + " " + conn.Port);

        // explicit-exit-notify is written only for UDP connections.
        if (!conn.ProtocolIsTcp)
        {
          writer.WriteLine("explicit-exit-notify");
        }

        if (conn.ProxyIsEnabled)
        {
          // An HTTP proxy is written only for TCP. A UDP connection with an HTTP proxy gets no
          // proxy line at all.
          if (conn.ProxyIsHttp)
          {
            if (conn.ProtocolIsTcp)
            {
              writer.WriteLine("http-proxy " + conn.ProxyAddress + " " + conn.ProxyPort);
            }
          }
          else
          {
            writer.WriteLine("socks-proxy " + conn.ProxyAddress + " " + conn.ProxyPort);
          }
        }            
 
        // end the client connection setting
        writer.WriteLine("</connection>");
      }
      writer.Close();
      return fullFileName;
    }

    /// <summary>
    /// Removes the configuration data: RW, Buddy, and any other connection data
    /// </summary>
    internal static void cleanupConfig()
    {
      // Same folder as GetIXREVIOPath, but it is not created here. Only files directly inside it
      // are deleted; subfolders stay.
      string config_dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 
        "Norrivan", "IP-Granite Buddy");
      if (Directory.Exists(config_dir))
      {
        foreach (var file in Directory.EnumerateFiles(config_dir))
        {
          try
          {
            File.Delete(file);
          }
          catch
          {
            //This is okay to ignore as a later reattempt may delete it
          }
        }
      }


    }

    /// <summary>
    /// Writes the client public certificates.
    /// </summary>
    internal static void WritePublicCerts(TokenInfo token)
    {
      WriteCert("ca.crt", token.CaPEM);
      WriteCert("cert.crt", token.CertPEM);
    }

    /// <summary>
    /// Writes the certificate.
    /// </summary>
    /// <param name="filename">The filename to write the certificate to.</param>
    /// <param name="contents">The contents.</param>
    private static void WriteCert(string filename, string contents)
    {
      StreamWriter writer = new StreamWriter(GetIXREVIOPath(filename), false);
      writer.Write(contents);
      writer.Close();
    }

    /// <summary>
    /// Looks up the Windows version of the ALLUSERSPROFILE directory and returns a IXREVIO path.
    /// </summary>
    /// <param name="filename">Optional path to concatenate to the end of the IXREVIO path.</param>
    /// <returns></returns>
    private static string GetIXREVIOPath(string filename)
    {
      string allUsers = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
      string ixrevio_path = Path.Combine(allUsers, "Norrivan", "IP-Granite Buddy");
      // Created on every call when missing, so any path returned can be written to at once.
      if (!Directory.Exists(ixrevio_path))
      {
        Directory.CreateDirectory(ixrevio_path);
      }
      // A null or blank filename returns the folder itself.
      if (!string.IsNullOrWhiteSpace(filename))
      {
        return Path.Combine(ixrevio_path, filename);
      }
      return ixrevio_path;
    }

    /// <summary>
    /// Signs the base64 data of a PK_SIGN request with the token's private key. Returns null on any
    /// failure, including a key that does not read as a key pair or is neither RSA nor EC.
    /// </summary>
    public static string SignData(TokenInfo token, string in_data)
    {
      string signedData = null;

      try {
        byte[] dataBytes = Convert.FromBase64String(in_data);
        var pemReader = new PemReader(new StringReader(token.KeyPEM));
        AsymmetricCipherKeyPair keys = (AsymmetricCipherKeyPair)pemReader.ReadObject();

        if (token.KeyPEM.Contains("RSA") || keys.Private is RsaPrivateCrtKeyParameters)
        {
          RsaPrivateCrtKeyParameters rsaPrivateCrtKeyParameters = (RsaPrivateCrtKeyParameters)keys.Private;
          // A PKCS#1 v1.5 private-key operation with no hashing: the bytes are padded and signed
          // exactly as received.
          IBufferedCipher PrivKeyCipher = CipherUtilities.GetCipher("RSA/NONE/PKCS1Padding");
          PrivKeyCipher.Init(true, rsaPrivateCrtKeyParameters);

          byte[] returnData = PrivKeyCipher.DoFinal(dataBytes, 0, dataBytes.Length);

          // InsertLineBreaks wraps the output every 76 characters. sendPK_SIG sends each line
          // separately.
          signedData = Convert.ToBase64String(returnData, Base64FormattingOptions.InsertLineBreaks);
        }
        else if (token.KeyPEM.Contains("EC") || keys.Private is ECKeyParameters)
        {
          ECKeyParameters ecKeyParameters = (ECKeyParameters)keys.Private;
          ISigner signer = SignerUtilities.GetSigner("NONEwithECDSA");   // the data is the digest already
          signer.Init(true, ecKeyParameters);
          signer.BlockUpdate(dataBytes, 0, dataBytes.Length);
          var returnData = signer.GenerateSignature();

          signedData = Convert.ToBase64String(returnData, Base64FormattingOptions.InsertLineBreaks);
        }
      }
      catch (Exception)
      {
        signedData = null;
      }

      return signedData;
    }
    #endregion
  }
}
