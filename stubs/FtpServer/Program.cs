// Stand-in for the FTP server that iDoctorFTPHelper talks to, for trying and testing it on this machine.
// It hands the server work on to the NuGet package FubarDev.FtpServer and listens on 127.0.0.1 only.
// Usage: <port> <user> <password> <rootfolder> [explicit|implicit <pemfile>]
using System;
using System.IO;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;

namespace FtpServerStandIn
{
    class Program
    {
        static async Task Main(string[] args)
        {
            string mode = args.Length > 5 ? args[4] : "plain";
            ServiceCollection services = new ServiceCollection();
            services.AddSingleton<IMembershipProvider>(new OneUserMembershipProvider(args[1], args[2]));
            services.Configure<DotNetFileSystemOptions>(o => o.RootPath = Path.GetFullPath(args[3]));
            services.Configure<FtpServerOptions>(o =>
            {
                o.ServerAddress = "127.0.0.1";
                o.Port = int.Parse(args[0]);
            });
            X509Certificate2 cert = mode == "plain" ? null : MakeCertificate(args[5]);
            if (mode == "explicit")
            {
                services.Configure<AuthTlsOptions>(o => o.ServerCertificate = cert);
            }
            services.AddFtpServer(builder =>
            {
                builder.UseDotNetFileSystem();
                if (mode == "implicit")
                {
                    // UseImplicitTls needs the connection's services as a feature, which nothing else sets.
                    builder.Services.AddSingleton<IFtpConnectionConfigurator, ServicesFeatureConfigurator>();
                    builder.UseImplicitTls(cert);
                }
            });
            using (ServiceProvider provider = services.BuildServiceProvider())
            {
                IFtpServerHost host = provider.GetRequiredService<IFtpServerHost>();
                await host.StartAsync(CancellationToken.None);
                Console.WriteLine("FTP server (" + mode + ") listening on 127.0.0.1:" + args[0]);
                await Task.Delay(Timeout.Infinite);
            }
        }

        // A self-signed certificate for localhost; its public part is written as PEM to pemFile.
        static X509Certificate2 MakeCertificate(string pemFile)
        {
            RSA key = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            File.WriteAllText(pemFile, cert.ExportCertificatePem());
            return cert;
        }
    }

    class OneUserMembershipProvider : IMembershipProvider
    {
        private readonly string m_user;
        private readonly string m_password;

        public OneUserMembershipProvider(string user, string password)
        {
            m_user = user;
            m_password = password;
        }

        public Task<MemberValidationResult> ValidateUserAsync(string username, string password)
        {
            if (username != m_user || password != m_password)
            {
                return Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));
            }
            ClaimsIdentity identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, username) }, "custom");
            return Task.FromResult(new MemberValidationResult(MemberValidationStatus.AuthenticatedUser, new ClaimsPrincipal(identity)));
        }
    }

    class ServicesFeatureConfigurator : IFtpConnectionConfigurator
    {
        public Task Configure(IFtpConnection connection, CancellationToken cancellationToken)
        {
            connection.Features.Set<IServiceProvidersFeature>(new ServicesFeature { RequestServices = connection.ConnectionServices });
            return Task.CompletedTask;
        }
    }

    class ServicesFeature : IServiceProvidersFeature
    {
        public IServiceProvider RequestServices { get; set; }
    }
}
