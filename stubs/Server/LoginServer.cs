// Stands in for the game's login server, realmd: checks its database and the realm list, listens
// on 3724 and runs until it is stopped.
using System.Net;
using System.Net.Sockets;
using MySqlConnector;

namespace DalteNor.StandIns;

internal static class LoginServer
{
    private const int Port = 3724;

    public static async Task<int> RunAsync(string[] args)
    {
        var config = Config.Read(args);
        using var login = config.Database("LoginDatabaseInfo");
        await login.OpenAsync();
        long realms = Convert.ToInt64(await new MySqlCommand("SELECT COUNT(*) FROM realmlist", login).ExecuteScalarAsync());

        var listener = new TcpListener(IPAddress.Any, Port);
        listener.Start();
        config.Log("Realmd.log", $"Login server ready on port {Port} with {realms} realm(s)");
        await WorldServer.AcceptAsync(listener);
        return 0;
    }
}
