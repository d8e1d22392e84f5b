/*
 * A stand-in for a MongoDB server, for the example and the tests: no MongoDB server can be had on
 * these machines. It listens on 127.0.0.1, keeps its collections in memory and answers only what
 * the driver sends for MongoCache's calls: the handshake, SCRAM-SHA-256 sign-in, listCollections,
 * insert, find, drop and dropDatabase.
 * Usage: MongoStandIn <port> <user> <password>
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

// Keeps every collection in memory, so unlike a MongoDB server nothing outlives the process. It
// answers only the commands MongoCache's calls send and gives CommandNotFound for any other.
const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;

var (port, user, password) = (int.Parse(args[0]), args[1], args[2]);
// Keyed by namespace, "database.collection".
var collections = new Dictionary<string, List<BsonDocument>>();
var nextRequestId = 0;

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"MongoDB stand-in listening on 127.0.0.1:{port}");
while(true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    using var stream = client.GetStream();
    var signIn = new ScramSignIn(user, password);
    try
    {
        while(true)
        {
            var header = new byte[16];
            await stream.ReadExactlyAsync(header);
            var body = new byte[BitConverter.ToInt32(header, 0) - 16];
            await stream.ReadExactlyAsync(body);
            var opCode = BitConverter.ToInt32(header, 12);

            BsonDocument command;
            if(opCode == OpQuery)
            {
                // flags, full collection name ("admin.$cmd"), skip, limit, then the command.
                var nameEnd = Array.IndexOf(body, (byte)0, 4);
                var at = nameEnd + 1 + 8;
                command = BsonSerializer.Deserialize<BsonDocument>(body[at..]);
                command["$db"] = Encoding.UTF8.GetString(body, 4, nameEnd - 4).Split('.')[0];
            }
            else
            {
                command = ReadMessage(body);
            }

            var answer = Run(command, signIn).ToBson();
            using var reply = new MemoryStream();
            var writer = new BinaryWriter(reply);
            writer.Write(0);
            writer.Write(Interlocked.Increment(ref nextRequestId));
            writer.Write(BitConverter.ToInt32(header, 4));
            if(opCode == OpQuery)
            {
                writer.Write(OpReply);
                writer.Write(0);  // flags
                writer.Write(0L); // cursor id
                writer.Write(0);  // starting from
                writer.Write(1);  // documents returned
            }
            else
            {
                writer.Write(OpMsg);
                writer.Write(0);       // flags
                writer.Write((byte)0); // a body section
            }
            writer.Write(answer);
            writer.Seek(0, SeekOrigin.Begin);
            writer.Write((int)reply.Length);
            await stream.WriteAsync(reply.ToArray());
        }
    }
    catch(Exception e) when(e is EndOfStreamException or IOException)
    {
        // The driver closed the connection.
    }
}

// An OP_MSG: flags, a body section (kind 0) and document sequences (kind 1) such as "documents".
static BsonDocument ReadMessage(byte[] body)
{
    var command = new BsonDocument();
    var at = 4;
    while(at < body.Length)
    {
        var kind = body[at++];
        var size = BitConverter.ToInt32(body, at);
        if(kind == 0)
        {
            command.Merge(BsonSerializer.Deserialize<BsonDocument>(body[at..(at + size)]));
        }
        else
        {
            var nameEnd = Array.IndexOf(body, (byte)0, at + 4);
            var documents = new BsonArray();
            for(var doc = nameEnd + 1; doc < at + size; doc += BitConverter.ToInt32(body, doc))
                documents.Add(BsonSerializer.Deserialize<BsonDocument>(body[doc..(doc + BitConverter.ToInt32(body, doc))]));
            command[Encoding.UTF8.GetString(body, at + 4, nameEnd - at - 4)] = documents;
        }
        at += size;
    }
    return command;
}

BsonDocument Run(BsonDocument command, ScramSignIn signIn)
{
    var name = command.GetElement(0).Name;
    var db = command["$db"].AsString;
    switch(name)
    {
        case "isMaster" or "ismaster" or "hello":
            // Only these fields and a fixed maxWireVersion of 21 are sent; a MongoDB server also
            // reports limits such as maxBsonObjectSize and maxMessageSizeBytes.
            var hello = new BsonDocument
            {
                { name == "hello" ? "isWritablePrimary" : "ismaster", true },
                { "maxWireVersion", 21 },
                { "ok", 1 }
            };
            if(command.Contains("saslSupportedMechs"))
                hello["saslSupportedMechs"] = new BsonArray { "SCRAM-SHA-256" };
            return hello;
        case "saslStart" or "saslContinue":
            var payload = command["payload"].AsBsonBinaryData.Bytes;
            return (name == "saslStart" ? signIn.Start(payload) : signIn.Continue(payload))
                   ?? Error(18, "AuthenticationFailed", "Authentication failed.");
    }
    if(!signIn.SignedIn)
        return Error(13, "Unauthorized", $"command {name} requires authentication");

    lock(collections)
    {
        var ns = $"{db}.{command[0]}";
        switch(name)
        {
            case "listCollections":
                var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
                var names = collections.Keys.Where(key => key.StartsWith(db + "."))
                                       .Select(key => key[(db.Length + 1)..])
                                       .Where(n => !filter.Contains("name") || filter["name"] == n)
                                       .Select(n => new BsonDocument { { "name", n }, { "type", "collection" } });
                return Cursor($"{db}.$cmd.listCollections", names);
            case "insert":
                var documents = command["documents"].AsBsonArray.Select(d => d.AsBsonDocument).ToList();
                if(!collections.TryGetValue(ns, out var stored))
                    collections[ns] = stored = [];
                // Documents are kept exactly as sent, whereas a MongoDB server adds an _id to any
                // document that lacks one.
                stored.AddRange(documents);
                return new BsonDocument { { "n", documents.Count }, { "ok", 1 } };
            case "find":
                var query = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
                var projection = command.GetValue("projection", new BsonDocument()).AsBsonDocument;
                var found = collections.GetValueOrDefault(ns, [])
                                       .Where(d => query.All(q => d.GetValue(q.Name, BsonNull.Value).Equals(q.Value)))
                                       .Select(d =>
                                       {
                                           // Only excluding projections, such as {_id: 0}, are used.
                                           var copy = d.DeepClone().AsBsonDocument;
                                           // Fields set to true are ignored, so an inclusion
                                           // projection returns the whole document here, where
                                           // MongoDB returns only the named fields.
                                           foreach(var field in projection.Where(p => !p.Value.ToBoolean()))
                                               copy.Remove(field.Name);
                                           return copy;
                                       });
                return Cursor(ns, found);
            case "drop":
                collections.Remove(ns);
                return new BsonDocument { { "ns", ns }, { "ok", 1 } };
            case "dropDatabase":
                foreach(var key in collections.Keys.Where(key => key.StartsWith(db + ".")).ToList())
                    collections.Remove(key);
                return new BsonDocument { { "dropped", db }, { "ok", 1 } };
        }
    }
    return Error(59, "CommandNotFound", $"no such command: '{name}'");
}

// All results go in firstBatch with cursor id 0, so the driver never sends getMore; MongoDB caps
// the first batch and keeps a cursor open for the rest.
static BsonDocument Cursor(string ns, IEnumerable<BsonDocument> batch) =>
    new()
    {
        { "cursor", new BsonDocument { { "firstBatch", new BsonArray(batch.ToList()) }, { "id", 0L }, { "ns", ns } } },
        { "ok", 1 }
    };

static BsonDocument Error(int code, string codeName, string message) =>
    new() { { "ok", 0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName } };

// The server's side of SCRAM-SHA-256 (RFC 7677) for the one user, on one connection; null answers a
// failed sign-in.
sealed class ScramSignIn(string user, string password)
{
    const int Iterations = 4096;
    /// <summary>
    /// A new random salt is made for each connection, whereas MongoDB keeps one salt per user with
    /// the stored credentials.
    /// </summary>
    readonly byte[] salt = RandomNumberGenerator.GetBytes(16);
    string clientFirstBare = "", serverFirst = "";

    public bool SignedIn { get; private set; }

    // "n,,n=<user>,r=<client nonce>"
    public BsonDocument? Start(byte[] payload)
    {
        var clientFirst = Encoding.UTF8.GetString(payload);
        clientFirstBare = clientFirst[(clientFirst.IndexOf(",,") + 2)..];
        var fields = clientFirstBare.Split(',').ToDictionary(f => f[..1], f => f[2..]);
        if(fields["n"] != user)
            return null;
        var nonce = fields["r"] + Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
        serverFirst = $"r={nonce},s={Convert.ToBase64String(salt)},i={Iterations}";
        return Answer(false, serverFirst);
    }

    // "c=biws,r=<nonce>,p=<client proof>"
    public BsonDocument? Continue(byte[] payload)
    {
        var clientFinal = Encoding.UTF8.GetString(payload);
        var proofAt = clientFinal.LastIndexOf(",p=");
        var authMessage = Encoding.UTF8.GetBytes($"{clientFirstBare},{serverFirst},{clientFinal[..proofAt]}");
        var saltedPassword = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        var clientKey = HMACSHA256.HashData(saltedPassword, "Client Key"u8);
        var clientSignature = HMACSHA256.HashData(SHA256.HashData(clientKey), authMessage);
        var expectedProof = clientKey.Zip(clientSignature, (k, s) => (byte)(k ^ s)).ToArray();
        if(serverFirst == "" ||
           !CryptographicOperations.FixedTimeEquals(expectedProof, Convert.FromBase64String(clientFinal[(proofAt + 3)..])))
            return null;

        SignedIn = true;
        var serverKey = HMACSHA256.HashData(saltedPassword, "Server Key"u8);
        return Answer(true, "v=" + Convert.ToBase64String(HMACSHA256.HashData(serverKey, authMessage)));
    }

    static BsonDocument Answer(bool done, string payload) =>
        new()
        {
            { "conversationId", 1 },
            { "done", done },
            { "payload", new BsonBinaryData(Encoding.UTF8.GetBytes(payload)) },
            { "ok", 1 }
        };
}
