// Stand-in of the Example app's bundled MCP server, not the app's own: plain Node on MCP's stdio
// transport, one JSON-RPC 2.0 message a line, with a single tool, echo.
import { createInterface } from "node:readline";

process.stderr.write("example-mcp: started by " + process.env.EXAMPLE_EXECUTABLE + "\n");

const tools = [{
  name: "echo",
  description: "Returns the text it is given.",
  inputSchema: { type: "object", properties: { text: { type: "string" } }, required: ["text"] }
}];

function answer(method, params) {
  if (method === "initialize") {
    return { protocolVersion: params.protocolVersion, capabilities: { tools: {} }, serverInfo: { name: "example-mcp", version: "1.0.0" } };
  }
  if (method === "tools/list") {
    return { tools };
  }
  if (method === "tools/call" && params.name === "echo") {
    return { content: [{ type: "text", text: params.arguments.text }] };
  }
  return null;
}

createInterface({ input: process.stdin }).on("line", (line) => {
  if (!line.trim()) return;
  const message = JSON.parse(line);
  if (message.id === undefined) return;
  const result = answer(message.method, message.params || {});
  const reply = result === null
    ? { jsonrpc: "2.0", id: message.id, error: { code: -32601, message: "Method not found: " + message.method } }
    : { jsonrpc: "2.0", id: message.id, result };
  process.stdout.write(JSON.stringify(reply) + "\n");
}).on("close", () => process.exit(0));
