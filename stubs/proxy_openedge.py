#!/usr/bin/env python3
"""Stand-in for the Progress OpenEdge SQL server of the ERP databases (ems2espe, ems2espe_cavalo).

Listens on 127.0.0.1:5433 and passes the PostgreSQL wire protocol on to the PostgreSQL at
127.0.0.1:5432. In each query text (simple 'Q' and extended 'P' messages) it turns the OpenEdge
SQL that IntegrateTabelas writes into PostgreSQL's: [name] becomes "name" and WITH (NOLOCK) is
dropped.
"""
import asyncio
import re
import struct

ESCUTA = ('127.0.0.1', 5433)
SERVIDOR = ('127.0.0.1', 5432)
NOME = re.compile(r'\[([A-Za-z_][\w-]*)\]')
NOLOCK = re.compile(r'\s*WITH\s*\(\s*NOLOCK\s*\)', re.I)
PEDIDOS_SEM_TIPO = (80877103, 80877104)  # SSLRequest, GSSENCRequest: the startup message follows


def traduz(sql):
    return NOLOCK.sub('', NOME.sub(r'"\1"', sql))


async def mensagem(leitor, tipo=b''):
    tamanho, = struct.unpack('!i', await leitor.readexactly(4))
    return tipo, await leitor.readexactly(tamanho - 4)


async def do_cliente(leitor, escritor):
    while True:
        _, corpo = await mensagem(leitor)
        escritor.write(struct.pack('!i', len(corpo) + 4) + corpo)
        if struct.unpack('!i', corpo[:4])[0] not in PEDIDOS_SEM_TIPO:
            break
    while True:
        tipo, corpo = await mensagem(leitor, await leitor.readexactly(1))
        if tipo == b'Q':
            corpo = traduz(corpo[:-1].decode()).encode() + b'\0'
        elif tipo == b'P':
            inicio = corpo.index(b'\0') + 1
            fim = corpo.index(b'\0', inicio)
            corpo = corpo[:inicio] + traduz(corpo[inicio:fim].decode()).encode() + corpo[fim:]
        escritor.write(tipo + struct.pack('!i', len(corpo) + 4) + corpo)
        await escritor.drain()


async def do_servidor(leitor, escritor):
    while dados := await leitor.read(65536):
        escritor.write(dados)
        await escritor.drain()


async def conexao(leitor_cliente, escritor_cliente):
    leitor_servidor, escritor_servidor = await asyncio.open_connection(*SERVIDOR)
    try:
        await asyncio.gather(do_cliente(leitor_cliente, escritor_servidor),
                             do_servidor(leitor_servidor, escritor_cliente))
    except (asyncio.IncompleteReadError, ConnectionError):
        pass
    finally:
        escritor_servidor.close()
        escritor_cliente.close()


async def main():
    servidor = await asyncio.start_server(conexao, *ESCUTA)
    async with servidor:
        await servidor.serve_forever()


asyncio.run(main())
