/*
 * Builds the set of accepted client certificates, and a map from each certificate's hash to its
 * service settings, by scanning client_certificates/ on disk. loadCertificates fills local
 * collections and assigns the fields only after the scan finishes, so lookups never see a partly
 * filled collection. isKnownCertificate gates connections. The getters index the map by the same
 * hash and throw KeyNotFoundException when the hash is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using YamlDotNet.Serialization;

namespace SecmuxServer;

public class ServiceConfigurationManager
{
    private X509CertificateCollection knownCertificates;
    private Dictionary<string, ServiceConfiguration> serviceConfigurations;

    public ServiceConfigurationManager()
    {
        
    }
    public void loadCertificates()
    {
        X509Certificate2Collection knownCertificates_lc = new X509Certificate2Collection();
        Dictionary<string, ServiceConfiguration> serviceConfigurations_lc = new Dictionary<string, ServiceConfiguration>();

        string certificateBasePath = "client_certificates/";
        string[] serviceDirs = Directory.GetDirectories(certificateBasePath);

        foreach (var serviceDir in serviceDirs)
        {
            var authentificationDir = serviceDir + "/authentification/";
            // A service folder without authentification/ admits no client and is skipped.
            if (!Directory.Exists(authentificationDir))
            {
                continue;
            }
            string[] rolesDirs = Directory.GetDirectories(authentificationDir);
            foreach (var rolesDir in rolesDirs)
            {   
                // rolesDir is the prefix passed to GetDirectories plus the folder name, so the
                // archive folder matches this string exactly and is ignored.
                if(rolesDir == (serviceDir + "/authentification/archive"))
                {
                    continue;
                }
                string[] matchingFiles = Directory.GetFiles(rolesDir, "*.crt");

                foreach (string file in matchingFiles)
                {
                    try
                    {
                        X509Certificate cert = new X509Certificate(file);
                        knownCertificates_lc.Add(cert);
                        Console.WriteLine("Loading client certificate: {0}", file);

                        // load yaml for last registered certificate
                        var authorizationDir = serviceDir + "/authorization/";
                        // Every service.yaml under authorization/ is read again for each
                        // certificate, so each certificate is paired with every service file
                        // found. A missing authorization folder throws, and the catch below then
                        // skips the certificate's configuration.
                        var files = Directory.GetFiles(authorizationDir, "*", SearchOption.AllDirectories);

                        foreach (string configFile in files)
                        {
                            if (!configFile.Contains("service.yaml"))
                            {
                                continue;
                            }
                            // For client_certificates/svc/authorization/web/service.yaml, this
                            // strips the prefix and the suffix and leaves web.
                            var serviceName = configFile.Replace(authorizationDir, "").Replace("/service.yaml", "");

                            string s = File.ReadAllText(configFile);
                            var deserializer = new DeserializerBuilder()
                                                            .IgnoreUnmatchedProperties()
                                                            .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.UnderscoredNamingConvention.Instance)
                                                            .Build();
                            var conf = deserializer.Deserialize<ServiceConfiguration>(s);
                            // The role is the certificate's folder name. For example,
                            // .../authentification/admin gives admin.
                            conf.user_role = rolesDir.Replace(authentificationDir, "");
                            conf.service_name = serviceName;
                            conf.authorization_directory = authorizationDir;
                            // Dictionary.Add throws on a repeated hash, for example the same
                            // certificate in two role folders or two service.yaml files for one
                            // certificate. The catch then logs a skip, but the certificate stays
                            // in knownCertificates, and any entries added before the throw remain.
                            serviceConfigurations_lc.Add(cert.GetCertHashString(), conf);
                            Console.WriteLine("Adding HASH: {0}", cert.GetCertHashString());
                        }
                    } catch (Exception e)
                    {
                        Console.WriteLine("Skipping client certificate '{0}'.", file);
                        Console.WriteLine("\tException: {0}", e.Message);
                    }
                    
                }
            }
        }

        knownCertificates = knownCertificates_lc;
        serviceConfigurations = serviceConfigurations_lc;
    }

    public bool isKnownCertificate(X509Certificate certificate)
    {
        // Both checks must pass, so a certificate whose configuration failed to load is rejected
        // even though it was loaded.
        return knownCertificates.Contains(certificate) && serviceConfigurations.ContainsKey(certificate.GetCertHashString());
    }

    public int getPortByCertificate(X509Certificate certificate)
    {
        // bind_port, not container_port, is the backend port dialed on modules_hostname.
        return serviceConfigurations[certificate.GetCertHashString()].bind_port;
    }

    public string getInActivityLogFileByCertificate(X509Certificate certificate)
    {
        ServiceConfiguration serviceConfiguration = serviceConfigurations[certificate.GetCertHashString()];
        return serviceConfiguration.authorization_directory + "in_activity.log";
    }

    public string getOutActivityLogFileByCertificate(X509Certificate certificate)
    {
        ServiceConfiguration serviceConfiguration = serviceConfigurations[certificate.GetCertHashString()];
        return serviceConfiguration.authorization_directory + "out_activity.log";
    }
}
