// Stand-in for the Java game client: it does not play, it only prints and writes to
// game-client.txt in its working folder the host, port and version ticket it was started with.
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.Paths;

public class AnyingGameClient {
    public static void main(String[] args) throws Exception {
        String line = "host=" + args[0] + " port=" + args[1] + " ticket=" + args[2];
        System.out.println(line);
        Files.write(Paths.get("game-client.txt"), (line + "\n").getBytes(StandardCharsets.UTF_8));
    }
}
