-- Roles and helpers. Run by the owner (eb_owner) inside one transaction; the roles eb_owner and
-- eb_app exist already (scripts/db.sh). eb_app works under row-level security (0004), keyed on
-- current_setting('app.tenant_id', true) as CampusSession sets it.
GRANT USAGE ON SCHEMA public TO eb_app;
ALTER DEFAULT PRIVILEGES FOR ROLE eb_owner IN SCHEMA public GRANT SELECT, INSERT, UPDATE, DELETE ON TABLES TO eb_app;
ALTER DEFAULT PRIVILEGES FOR ROLE eb_owner IN SCHEMA public GRANT USAGE, SELECT, UPDATE ON SEQUENCES TO eb_app;
ALTER DEFAULT PRIVILEGES FOR ROLE eb_owner IN SCHEMA public GRANT EXECUTE ON FUNCTIONS TO eb_app;
ALTER DEFAULT PRIVILEGES FOR ROLE eb_owner IN SCHEMA public GRANT USAGE ON TYPES TO eb_app;

-- The tenant of this session ('' = none).
CREATE FUNCTION eb_current_tenant() RETURNS uuid LANGUAGE sql STABLE AS
$$ SELECT nullif(current_setting('app.tenant_id', true), '')::uuid $$;

-- The list-search fold: the same map as ListSearch.FoldFrom/FoldTo (characters past FoldTo's
-- length are dropped), then lower-cased and trimmed, as ListSearch.Fold does.
CREATE FUNCTION eb_fold(value text) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE AS
$$ SELECT btrim(lower(translate(coalesce(value, ''),
    E'ÀÁÂÃÄÅàáâãäåÇçÈÉÊËèéêëÌÍÎÏìíîïÑñÒÓÔÕÖØòóôõöøÙÚÛÜùúûüÝýÿيىكهۀةأإآٱ۰۱۲۳۴۵۶۷۸۹٠١٢٣٤٥٦٧٨٩ًٌٍَُِّْٰٕٔـ\u200C\u200D\u200F\u200E',
    E'AAAAAAaaaaaaCcEEEEeeeeIIIIiiiiNnOOOOOOooooooUUUUuuuuYyyییکہہہاااا01234567890123456789')), E' \t\n\r\f\v') $$;

-- A mobile number in 92XXXXXXXXXX form, or NULL (LoginIdentifier.Mobile).
CREATE FUNCTION eb_mobile(raw text) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE AS $$
    SELECT CASE WHEN length(n) BETWEEN 10 AND 15 THEN n END
    FROM (SELECT CASE WHEN d LIKE '0092%' THEN substr(d, 3)
                      WHEN d LIKE '03%' AND length(d) = 11 THEN '92' || substr(d, 2)
                      WHEN d LIKE '3%' AND length(d) = 10 THEN '92' || d
                      ELSE d END AS n
          FROM (SELECT regexp_replace(raw, '\D', '', 'g') AS d WHERE raw !~ '[A-Za-z@]') x) y
$$;

-- A trimmed, lower-cased email, or NULL (LoginIdentifier.Email).
CREATE FUNCTION eb_email(raw text) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE AS $$
    SELECT CASE WHEN btrim(raw) ~ '^[^@[:space:]]+@[^@[:space:]]+\.[^@[:space:]]+$' THEN lower(btrim(raw)) END
$$;

-- A time-ordered UUID (version 7), as the code asks for by uuidv7() (built in from PostgreSQL 18).
CREATE FUNCTION uuidv7() RETURNS uuid LANGUAGE sql VOLATILE AS $$
    SELECT encode(set_bit(set_bit(overlay(uuid_send(gen_random_uuid())
        PLACING substring(int8send(floor(extract(epoch FROM clock_timestamp()) * 1000)::bigint) FROM 3) FROM 1 FOR 6),
        52, 1), 53, 1), 'hex')::uuid
$$;
