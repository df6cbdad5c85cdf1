-- Tables of the local databases (daldeno, cavalo) that the service writes.
create table param_integrate (cache varchar(10) primary key, valor numeric(18,0));
insert into param_integrate (cache, valor) values ('INT-1', 0);
insert into param_integrate (cache, valor) values ('INT-2', 0);
create table ldp_w_ped_venda (nrPedido int primary key, nrPedidoEms int, nrPedidoPalm varchar(20));
