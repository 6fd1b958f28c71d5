-- Stand-in for SQL Server: the catalog names that the engine's T-SQL uses, over PostgreSQL's
-- own catalogs. Installed in postgres (master) and template1, so every new database has them.
create schema if not exists dbo;
create schema if not exists sys;
create sequence if not exists sys.rowversion;
do $$ begin create domain public.tinyint as smallint check (value between 0 and 255); exception when duplicate_object then null; end $$;
create or replace function sys.bit_eq(boolean, integer) returns boolean language sql immutable as 'select $1 = ($2 <> 0)';
create or replace function sys.bit_ne(boolean, integer) returns boolean language sql immutable as 'select $1 <> ($2 <> 0)';
do $$ begin create operator public.= (leftarg = boolean, rightarg = integer, function = sys.bit_eq);
  create operator public.<> (leftarg = boolean, rightarg = integer, function = sys.bit_ne); exception when others then null; end $$;
create or replace function public.object_id(objname text, objtype text default null) returns int language sql stable as $$
  select c.oid::int from pg_class c join pg_namespace n on n.oid = c.relnamespace, (select translate(objname, '[]', '') s) p
  where case when strpos(p.s, '.') > 0 then lower(n.nspname) = lower(split_part(p.s, '.', 1)) and lower(c.relname) = lower(substr(p.s, strpos(p.s, '.') + 1))
        else n.nspname = current_schema() and lower(c.relname) = lower(p.s) end
    and c.relkind::text = any (case upper(objtype) when 'U' then array['r'] when 'V' then array['v'] else array['r', 'v', 'i', 'S'] end)
  limit 1 $$;
create or replace function public.db_id(dbname text) returns int language sql stable as 'select oid::int from pg_database where datname = dbname';
create or replace view sys.sysdatabases as select datname::text as name, oid::int as dbid from pg_database;
create or replace view sys.sysprocesses as select pid as spid, datid::int as dbid from pg_stat_activity where backend_type = 'client backend';
create or replace view sys.dm_exec_connections as select pid as session_id, md5(pid::text || backend_start::text)::uuid as connection_id
  from pg_stat_activity where backend_type = 'client backend';
create or replace view sys.columns as select attrelid::int as object_id, attname::text as name from pg_attribute where attnum > 0 and not attisdropped;
-- An index [i] of table [t] is kept as "t$i", since PostgreSQL names indexes per schema and SQL Server per table.
create or replace view sys.indexes as select i.indrelid::int as object_id,
  case when starts_with(c.relname, t.relname || '$') then substr(c.relname, length(t.relname) + 2) else c.relname end::text as name
  from pg_index i join pg_class c on c.oid = i.indexrelid join pg_class t on t.oid = i.indrelid;
create or replace function sys.database_files(dbname text) returns table (physical_name text, type_desc text) language sql stable as
  $$ select current_setting('data_directory') || '/base/' || oid, 'ROWS' from pg_database where datname = dbname $$;
