/*
 * Holds one service's settings. Some fields are read from its service.yaml using underscore names,
 * and loadCertificates sets user_role, service_name and authorization_directory.
 */
using System.Security.Cryptography.X509Certificates;

namespace SecmuxServer;

public class ServiceConfiguration
{
    public int bind_port;
    public int container_port;
    public string name;
    public string type;
    public string user_role;
    public string service_name;
    public string container_name;
    public string authorization_directory;
}
