-- Stand-in for the Oracle server: the Oracle functions and operators that DataRun's SQL uses and PostgreSQL lacks.
-- Loaded before db/schema.sql; the database's search_path (public, oracle, pg_catalog) puts these before PostgreSQL's own.
create schema oracle;

-- TO_DATE gives date and time, as Oracle's DATE holds both
create function oracle.to_date(text, text) returns timestamp(0)
    language sql stable as $$ select pg_catalog.to_timestamp($1, $2)::timestamp(0) $$;

-- DATE - DATE is a number of days
create function oracle.date_minus(timestamp, timestamp) returns numeric
    language sql immutable as $$ select extract(epoch from pg_catalog.timestamp_mi($1, $2)) / 86400 $$;
create operator oracle.- (leftarg = timestamp, rightarg = timestamp, function = oracle.date_minus);

-- WM_CONCAT joins the values of a group with commas
create function oracle.wm_concat_step(text, anyelement) returns text
    language sql immutable as $$ select case when $2 is null then $1 when $1 is null then $2::text else $1 || ',' || $2::text end $$;
create aggregate oracle.wm_concat(anyelement) (sfunc = oracle.wm_concat_step, stype = text);

create domain oracle.clob as text;
