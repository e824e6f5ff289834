/*
 * Carries the server TLS stream and a local stream together as one thread-start argument.
 */
using System.Net.Security;
using System.IO;

namespace SecmuxClient {
    public class Streams {
        public SslStream sslStream;
        public Stream stream;

        public Streams(SslStream sslStream, Stream stream) {
            this.sslStream = sslStream;
            this.stream = stream;
        }
    }
}
