-- Stand-in for the Progress OpenEdge ERP databases (ems2espe, ems2espe_cavalo) on PostgreSQL:
-- the tables of schema pub that IntegrateTabelas reads.
create schema pub;
create table pub."ld-integrar-sql" (id integer primary key, tabela varchar(60), dados varchar(4000), operacao char(1), situacao integer);
create table pub."w-ped-venda" ("nr-pedido" integer primary key, "nr-pedido-ems" integer, "nr-pedido-palm" varchar(20), "dt-emissao" date);
