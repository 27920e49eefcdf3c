// Stand-in for the game's backend, which is not on these machines: a plain socket.io server that
// does what the app and the TV page expect of it, with no canned answers. Namespaces /auth and
// /chat are handled alike. Every message either way is one JSON string, the only argument of a
// "message" event. Each message taken and sent is printed with its room.
const http = require('http');
const crypto = require('crypto');
const { Server } = require('socket.io');

const PORT = Number(process.env.PORT || 3000);

// Numbers of Models/Status.cs, in its order.
const Status = {};
['Init', 'Declined', 'Authenticated', 'Joined', 'Found', 'NotFound', 'Created', 'Join', 'Delete',
    'Leave', 'Look', 'Unlook'].forEach((name, number) => { Status[name] = number; });

const codes = new Map(); // code shown on the screen -> room id
const started = new Set(); // room ids a GameConfig went through

// GET /code opens a room and answers its code, as the TV page shows one.
const httpServer = http.createServer((req, res) => {
    if (req.method === 'GET' && req.url === '/code') {
        let code;
        do {
            code = String(crypto.randomInt(1000, 1000000));
        } while (codes.has(code));
        const roomId = crypto.randomUUID();
        codes.set(code, roomId);
        console.log(`[screen] code ${code} opens room ${roomId}`);
        res.end(code);
    } else {
        res.statusCode = 404;
        res.end();
    }
});

const io = new Server(httpServer, { path: '/socket' });

function handle(nsp) {
    const lookers = new Map(); // room id ('' for any) -> the socket waiting there

    function send(socket, message) {
        console.log(`${nsp.name} -> ${socket.id} [${message.roomId || ''}] ${JSON.stringify(message)}`);
        socket.emit('message', JSON.stringify(message));
    }

    function chatStatus(socket, status, roomId) {
        send(socket, { typeName: 'ChatStatus', roomId, status });
    }

    function stopLooking(socket) {
        for (const [roomId, looker] of lookers) {
            if (looker === socket) lookers.delete(roomId);
        }
    }

    function look(socket, roomId) {
        const key = roomId || '';
        const waiting = lookers.get(key);
        if (!waiting || waiting === socket) {
            stopLooking(socket);
            lookers.set(key, socket);
            return;
        }
        lookers.delete(key);
        stopLooking(socket);
        const room = roomId || crypto.randomUUID();
        waiting.join(room);
        socket.join(room);
        chatStatus(waiting, Status.Found, room);
        chatStatus(socket, Status.Created, room);
    }

    function chatCode(socket, code) {
        const roomId = codes.get(code);
        if (!roomId) {
            chatStatus(socket, Status.NotFound, null);
        } else if (started.has(roomId)) {
            chatStatus(socket, Status.Declined, roomId);
        } else if (lookers.has(roomId)) {
            chatStatus(socket, Status.Look, roomId);
        } else {
            socket.join(roomId);
            chatStatus(socket, Status.Authenticated, roomId);
        }
    }

    nsp.on('connection', (socket) => {
        const token = socket.handshake.query.token;
        console.log(`${nsp.name} connected ${socket.id} token=${token}`);
        if (token === 'request') {
            send(socket, { typeName: 'AuthToken', token: crypto.randomUUID() });
        } else {
            send(socket, {
                typeName: 'ServerConfig',
                minAllowedVersionAndroid: process.env.MIN_VERSION_ANDROID || '',
                minAllowedVersionIos: process.env.MIN_VERSION_IOS || '',
            });
        }

        socket.on('message', (text) => {
            let message;
            try {
                message = JSON.parse(text);
            } catch (e) {
                console.log(`${nsp.name} <- ${socket.id} unreadable ${text}`);
                return;
            }
            const roomId = message.roomId;
            console.log(`${nsp.name} <- ${socket.id} [${roomId || ''}] ${text}`);
            switch (message.typeName) {
                case 'ChatCode':
                    chatCode(socket, message.code);
                    break;
                case 'ChatStatus':
                    if (message.status === Status.Join && roomId) {
                        socket.join(roomId);
                    } else if (message.status === Status.Look) {
                        look(socket, roomId);
                    } else if (message.status === Status.Unlook) {
                        stopLooking(socket);
                    } else if (message.status === Status.Leave && roomId) {
                        socket.to(roomId).emit('message', JSON.stringify({ typeName: 'ChatStatus', roomId, status: Status.Leave }));
                        console.log(`${nsp.name} -> room ${roomId} Leave`);
                        socket.leave(roomId);
                    }
                    break;
                case 'GameConfig':
                case 'Score':
                case 'Packet':
                case 'Info':
                    if (roomId) {
                        if (message.typeName === 'GameConfig') started.add(roomId);
                        socket.to(roomId).emit('message', text);
                        console.log(`${nsp.name} -> room ${roomId} ${message.typeName}`);
                    }
                    break;
            }
        });

        socket.on('disconnect', (reason) => {
            stopLooking(socket);
            console.log(`${nsp.name} disconnected ${socket.id} ${reason}`);
        });
    });
}

handle(io.of('/auth'));
handle(io.of('/chat'));

httpServer.listen(PORT, '127.0.0.1', () => console.log(`stand-in server on 127.0.0.1:${PORT}`));
